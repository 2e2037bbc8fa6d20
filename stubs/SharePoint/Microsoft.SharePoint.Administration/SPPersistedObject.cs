// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// The farm's persisted-object store, kept in memory (and, for the project's objects, in the farm's
// file when one is set: see SPFarm).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization.Formatters.Binary;

namespace Microsoft.SharePoint.Administration
{
    /// <summary>Marks a field of an SPPersistedObject whose value Update() stores.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class PersistedAttribute : Attribute
    {
    }

    /// <summary>An object of the farm's configuration store, found again by id or by name under its parent.</summary>
    public abstract class SPPersistedObject
    {
        private static readonly object Sync = new object();
        // id -> stored record. Objects of the stand-in itself (farm, servers, services, web
        // applications) are kept as they are; the project's own objects are kept as copies of
        // their [Persisted] fields, so only what Update() saw is found again.
        private static readonly Dictionary<Guid, Record> Store = new Dictionary<Guid, Record>();

        [Serializable]
        internal class Record
        {
            public Type Type;
            public string Name;
            public Guid ParentId;
            [NonSerialized]
            public SPPersistedObject Instance;
            public Dictionary<FieldInfo, object> Fields;
        }

        private string name;
        private SPPersistedObject parent;

        protected SPPersistedObject()
        {
        }

        protected SPPersistedObject(string name, SPPersistedObject parent)
            : this(name, parent, Guid.NewGuid())
        {
        }

        protected SPPersistedObject(string name, SPPersistedObject parent, Guid id)
        {
            this.name = name;
            this.parent = parent;
            Id = id;
        }

        public Guid Id { get; set; }

        public virtual string Name
        {
            get { return name; }
            set { name = value; }
        }

        public virtual string DisplayName
        {
            get { return Name; }
        }

        public SPPersistedObject Parent
        {
            get { return parent; }
        }

        public SPFarm Farm
        {
            get { return SPFarm.Local; }
        }

        public virtual void Update()
        {
            Update(false);
        }

        public virtual void Update(bool ensure)
        {
            if (Id == Guid.Empty)
                Id = Guid.NewGuid();
            lock (Sync)
            {
                Guid parentId = parent == null ? Guid.Empty : parent.Id;
                foreach (KeyValuePair<Guid, Record> pair in Store)
                {
                    Record other = pair.Value;
                    if (pair.Key != Id && other.ParentId == parentId && other.Type == GetType()
                        && string.Equals(other.Name, Name, StringComparison.OrdinalIgnoreCase))
                    {
                        if (ensure)
                            return;
                        throw new SPDuplicateObjectException(string.Format(
                            "An object of the type {0} named \"{1}\" already exists under the parent {2}.", GetType().FullName, Name, parentId));
                    }
                }
                Record record = new Record { Type = GetType(), Name = Name, ParentId = parentId };
                if (KeepsInstance)
                    record.Instance = this;
                else
                    record.Fields = CopyFields(this);
                // The stored record is replaced with no version check, whereas SharePoint throws
                // SPUpdatedConcurrencyException when the stored object changed after this copy was
                // read.
                Store[Id] = record;
            }
            SPFarm.Persist();
        }

        public virtual void Delete()
        {
            lock (Sync)
            {
                Store.Remove(Id);
            }
            SPFarm.Persist();
        }

        public virtual void Unprovision()
        {
        }

        public T GetChild<T>(string name) where T : SPPersistedObject
        {
            return (T)FindByName(name, Id, typeof(T));
        }

        public T GetChild<T>() where T : SPPersistedObject
        {
            return GetChild<T>(string.Empty);
        }

        public override string ToString()
        {
            return Name;
        }

        // True for the stand-in's own objects, which stay live rather than copied.
        private bool KeepsInstance
        {
            get { return GetType().Assembly == typeof(SPPersistedObject).Assembly; }
        }

        /// <summary>The project's objects, as the farm's file keeps them.</summary>
        internal static Dictionary<Guid, Record> Copies()
        {
            lock (Sync)
            {
                Dictionary<Guid, Record> copies = new Dictionary<Guid, Record>();
                foreach (KeyValuePair<Guid, Record> pair in Store)
                    if (pair.Value.Instance == null)
                        copies[pair.Key] = pair.Value;
                return copies;
            }
        }

        internal static void Restore(Dictionary<Guid, Record> copies)
        {
            lock (Sync)
            {
                foreach (KeyValuePair<Guid, Record> pair in copies)
                    Store[pair.Key] = pair.Value;
            }
        }

        internal static SPPersistedObject FindById(Guid id)
        {
            lock (Sync)
            {
                Record record;
                return Store.TryGetValue(id, out record) ? Materialize(id, record) : null;
            }
        }

        internal static SPPersistedObject FindByName(string name, Guid parentId, Type type)
        {
            lock (Sync)
            {
                foreach (KeyValuePair<Guid, Record> pair in Store)
                {
                    Record record = pair.Value;
                    if (record.ParentId == parentId && type.IsAssignableFrom(record.Type)
                        && string.Equals(record.Name ?? string.Empty, name ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                        return Materialize(pair.Key, record);
                }
                return null;
            }
        }

        internal static List<T> FindAll<T>(Guid parentId) where T : SPPersistedObject
        {
            List<T> result = new List<T>();
            lock (Sync)
            {
                foreach (KeyValuePair<Guid, Record> pair in Store)
                    if (pair.Value.ParentId == parentId && typeof(T).IsAssignableFrom(pair.Value.Type))
                        result.Add((T)Materialize(pair.Key, pair.Value));
            }
            return result;
        }

        private static SPPersistedObject Materialize(Guid id, Record record)
        {
            if (record.Instance != null)
                return record.Instance;
            SPPersistedObject copy = (SPPersistedObject)Activator.CreateInstance(record.Type, true);
            copy.Id = id;
            copy.name = record.Name;
            copy.parent = record.ParentId == Guid.Empty ? null : FindById(record.ParentId);
            foreach (KeyValuePair<FieldInfo, object> field in record.Fields)
                field.Key.SetValue(copy, Clone(field.Value));
            return copy;
        }

        private static Dictionary<FieldInfo, object> CopyFields(SPPersistedObject source)
        {
            Dictionary<FieldInfo, object> fields = new Dictionary<FieldInfo, object>();
            for (Type type = source.GetType(); type != null && type != typeof(SPPersistedObject); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (field.IsDefined(typeof(PersistedAttribute), false))
                        fields[field] = Clone(field.GetValue(source));
            }
            return fields;
        }

        // Deep copy of a persisted value; values that can't be serialized are shared.
        private static object Clone(object value)
        {
            if (value == null || value is string || value.GetType().IsPrimitive || value is Guid || value is DateTime || value is Enum)
                return value;
            if (!value.GetType().IsSerializable)
                return value;
            BinaryFormatter formatter = new BinaryFormatter();
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }
    }

    /// <summary>Thrown when an object with the same name and type already exists under the same parent.</summary>
    public class SPDuplicateObjectException : SPException
    {
        public SPDuplicateObjectException(string message) : base(message)
        {
        }
    }
}
