// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Feature definitions of the farm, their activation at farm, site or web scope, and receivers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public enum SPFeatureScope
    {
        ScopeInvalid,
        Farm,
        WebApplication,
        Site,
        Web
    }

    /// <summary>Base of a feature's event receiver.</summary>
    public abstract class SPFeatureReceiver
    {
        public virtual void FeatureActivated(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureInstalled(SPFeatureReceiverProperties properties)
        {
        }

        public virtual void FeatureUninstalling(SPFeatureReceiverProperties properties)
        {
        }
    }

    public class SPFeatureReceiverProperties
    {
        internal SPFeatureReceiverProperties(SPFeatureDefinition definition, SPFeature feature)
        {
            Definition = definition;
            Feature = feature;
        }

        public SPFeatureDefinition Definition { get; private set; }

        /// <summary>The activated feature (Parent: the farm, site or web); null while installing.</summary>
        public SPFeature Feature { get; private set; }
    }

    /// <summary>An activated feature.</summary>
    public class SPFeature
    {
        internal SPFeature(SPFeatureDefinition definition, object parent)
        {
            Definition = definition;
            Parent = parent;
        }

        public SPFeatureDefinition Definition { get; private set; }

        public Guid DefinitionId
        {
            get { return Definition.Id; }
        }

        /// <summary>The SPFarm, SPSite or SPWeb the feature is activated on.</summary>
        public object Parent { get; private set; }
    }

    /// <summary>The features activated on a farm, site or web: Add activates, Remove deactivates.</summary>
    public class SPFeatureCollection : IEnumerable<SPFeature>
    {
        private readonly List<SPFeature> features = new List<SPFeature>();
        private readonly object parent;

        internal SPFeatureCollection(object parent)
        {
            this.parent = parent;
        }

        public int Count
        {
            get { return features.Count; }
        }

        public SPFeature this[Guid featureId]
        {
            get { return features.Find(f => f.DefinitionId == featureId); }
        }

        public SPFeature Add(Guid featureId)
        {
            return Add(featureId, false);
        }

        /// <summary>Activates an installed feature here and runs its receiver's FeatureActivated.</summary>
        public SPFeature Add(Guid featureId, bool force)
        {
            // The definition's Scope is never compared with this collection's parent, so a
            // Web-scoped feature can be activated on a farm or site here. SharePoint refuses a
            // feature activated at a scope other than its own.
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[featureId];
            if (definition == null)
                throw new SPException(string.Format("The feature {0} is not installed in this farm.", featureId));
            SPFeature feature = this[featureId];
            if (feature != null && !force)
                throw new SPException(string.Format("The feature {0} is already activated.", definition.DisplayName));
            if (feature == null)
            {
                feature = new SPFeature(definition, parent);
                features.Add(feature);
            }
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureActivated(new SPFeatureReceiverProperties(definition, feature));
            if (parent is SPFarm)
                SPFarm.Persist();
            return feature;
        }

        /// <summary>A farm feature active in the farm's file.</summary>
        internal void Restore(SPFeatureDefinition definition)
        {
            features.Add(new SPFeature(definition, parent));
        }

        /// <summary>Runs the receiver's FeatureDeactivating and deactivates the feature.</summary>
        public void Remove(Guid featureId)
        {
            SPFeature feature = this[featureId];
            if (feature == null)
                throw new SPException(string.Format("The feature {0} is not activated.", featureId));
            SPFeatureReceiver receiver = feature.Definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureDeactivating(new SPFeatureReceiverProperties(feature.Definition, feature));
            features.Remove(feature);
            if (parent is SPFarm)
                SPFarm.Persist();
        }

        public IEnumerator<SPFeature> GetEnumerator()
        {
            return features.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}

namespace Microsoft.SharePoint.Administration
{
    /// <summary>A feature installed in the farm, with the receiver class that handles its events.</summary>
    [Serializable]
    public class SPFeatureDefinition
    {
        public SPFeatureDefinition(Guid id, string displayName, Version version, SPFeatureScope scope, Type receiverType)
        {
            Id = id;
            DisplayName = displayName;
            Version = version ?? new Version(1, 0, 0, 0);
            Scope = scope;
            ReceiverType = receiverType;
        }

        public Guid Id { get; private set; }

        public string DisplayName { get; private set; }

        public Version Version { get; private set; }

        public SPFeatureScope Scope { get; private set; }

        public Type ReceiverType { get; private set; }

        public string ReceiverAssembly
        {
            get { return ReceiverType == null ? null : ReceiverType.Assembly.FullName; }
        }

        public string ReceiverClass
        {
            get { return ReceiverType == null ? null : ReceiverType.FullName; }
        }

        internal SPFeatureReceiver CreateReceiver()
        {
            return ReceiverType == null ? null : (SPFeatureReceiver)Activator.CreateInstance(ReceiverType);
        }
    }

    public class SPFeatureDefinitionCollection : IEnumerable<SPFeatureDefinition>
    {
        private readonly List<SPFeatureDefinition> definitions = new List<SPFeatureDefinition>();

        public int Count
        {
            get { return definitions.Count; }
        }

        public SPFeatureDefinition this[Guid id]
        {
            get { return definitions.Find(d => d.Id == id); }
        }

        public SPFeatureDefinition this[string displayName]
        {
            get { return definitions.Find(d => string.Equals(d.DisplayName, displayName, StringComparison.OrdinalIgnoreCase)); }
        }

        /// <summary>Installs the feature and runs its receiver's FeatureInstalled.</summary>
        public SPFeatureDefinition Add(SPFeatureDefinition definition)
        {
            if (this[definition.Id] != null)
                throw new SPException(string.Format("The feature {0} is already installed.", definition.Id));
            definitions.Add(definition);
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureInstalled(new SPFeatureReceiverProperties(definition, null));
            SPFarm.Persist();
            return definition;
        }

        /// <summary>A feature installed in the farm's file.</summary>
        internal void Restore(SPFeatureDefinition definition)
        {
            definitions.Add(definition);
        }

        /// <summary>Runs the receiver's FeatureUninstalling and removes the feature.</summary>
        public void Remove(Guid id)
        {
            SPFeatureDefinition definition = this[id];
            if (definition == null)
                throw new SPException(string.Format("The feature {0} is not installed.", id));
            SPFeatureReceiver receiver = definition.CreateReceiver();
            if (receiver != null)
                receiver.FeatureUninstalling(new SPFeatureReceiverProperties(definition, null));
            definitions.Remove(definition);
            SPFarm.Persist();
        }

        public IEnumerator<SPFeatureDefinition> GetEnumerator()
        {
            return definitions.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
