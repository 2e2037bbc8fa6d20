// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// Business Data Connectivity: the farm's metadata catalog of LOB systems and their entities,
// whose finders return the rows the host or a test seeds with AddEntity, and the web part that
// shows an entity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web.UI.WebControls.WebParts;
using Microsoft.BusinessData.MetadataModel;
using Microsoft.BusinessData.Runtime;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.BusinessData.MetadataModel;
using Microsoft.SharePoint.BusinessData.SharedService;

namespace Microsoft.BusinessData.Runtime
{
    /// <summary>The filters of a finder; the stand-in's finders take none.</summary>
    public interface IFilterCollection : IList
    {
    }

    public interface IEntityInstance
    {
        /// <summary>The instance as a table of one row.</summary>
        DataTable EntityAsDataTable { get; }
    }

    public interface IEntityInstanceEnumerator : IEnumerator<IEntityInstance>
    {
        void Close();
    }
}

namespace Microsoft.BusinessData.Infrastructure.Collections
{
    /// <summary>A collection read by position.</summary>
    public interface IReadOnlyCollection<T> : IEnumerable<T>
    {
        T this[int index] { get; }
    }
}

namespace Microsoft.BusinessData.MetadataModel
{
    public interface ILobSystemInstance
    {
        string Name { get; }

        ILobSystem GetLobSystem();
    }

    public interface INamedLobSystemInstanceDictionary : IDictionary<string, ILobSystemInstance>, Microsoft.BusinessData.Infrastructure.Collections.IReadOnlyCollection<KeyValuePair<string, ILobSystemInstance>>
    {
    }

    public interface INamedLobSystemDictionary : IDictionary<string, ILobSystem>
    {
    }

    public interface ILobSystem
    {
        string Name { get; }

        INamedLobSystemInstanceDictionary GetLobSystemInstances();

        IEnumerable<IEntity> GetEntities();
    }

    public interface IEntity
    {
        string Name { get; }

        string Namespace { get; }

        IFilterCollection GetDefaultFinderFilters();

        IEntityInstanceEnumerator FindFiltered(IFilterCollection filters, ILobSystemInstance lobSystemInstance);
    }
}

namespace Microsoft.SharePoint.BusinessData.MetadataModel
{
    /// <summary>The farm's one catalog, in memory.</summary>
    public class DatabaseBackedMetadataCatalog
    {
        internal static readonly DatabaseBackedMetadataCatalog Farm = new DatabaseBackedMetadataCatalog();

        private readonly Dictionary<string, LobSystem> systems = new Dictionary<string, LobSystem>(StringComparer.OrdinalIgnoreCase);

        private DatabaseBackedMetadataCatalog()
        {
        }

        /// <summary>
        /// Seeds the catalog: an entity of the LOB system (made, with one instance of the same
        /// name, when new) whose finder returns the rows.
        /// </summary>
        public void AddEntity(string lobSystemName, string entityNamespace, string entityName, DataTable rows)
        {
            lock (systems)
            {
                LobSystem system;
                if (!systems.TryGetValue(lobSystemName, out system))
                    systems[lobSystemName] = system = new LobSystem(lobSystemName);
                system.Entities.RemoveAll(e => e.Namespace == entityNamespace && e.Name == entityName);
                system.Entities.Add(new Entity(entityNamespace, entityName, rows.Copy()));
            }
        }

        public ILobSystem GetLobSystem(string name)
        {
            LobSystem system;
            if (!systems.TryGetValue(name, out system))
                throw new ArgumentException(string.Format("The LOB system {0} is not in the catalog.", name));
            return system;
        }

        /// <summary>The LOB systems whose name matches the pattern ("*" for all, a trailing "*" for a prefix).</summary>
        public INamedLobSystemDictionary GetLobSystems(string pattern)
        {
            LobSystemDictionary result = new LobSystemDictionary();
            foreach (LobSystem system in systems.Values)
            {
                if (pattern == "*" || (pattern.EndsWith("*") ? system.Name.StartsWith(pattern.TrimEnd('*'), StringComparison.OrdinalIgnoreCase) : string.Equals(system.Name, pattern, StringComparison.OrdinalIgnoreCase)))
                    result.Add(system.Name, system);
            }
            return result;
        }

        public IEntity GetEntity(string entityNamespace, string entityName)
        {
            IEntity entity = systems.Values.SelectMany(s => s.Entities).FirstOrDefault(e => e.Namespace == entityNamespace && e.Name == entityName);
            if (entity == null)
                throw new ArgumentException(string.Format("The entity {0}:{1} is not in the catalog.", entityNamespace, entityName));
            return entity;
        }

        private class LobSystemDictionary : Dictionary<string, ILobSystem>, INamedLobSystemDictionary
        {
        }

        private class InstanceDictionary : Dictionary<string, ILobSystemInstance>, INamedLobSystemInstanceDictionary
        {
            public KeyValuePair<string, ILobSystemInstance> this[int index]
            {
                get { return this.ElementAt(index); }
            }
        }

        private class LobSystem : ILobSystem, ILobSystemInstance
        {
            internal readonly List<Entity> Entities = new List<Entity>();

            internal LobSystem(string name)
            {
                Name = name;
            }

            public string Name { get; private set; }

            public ILobSystem GetLobSystem()
            {
                return this;
            }

            public INamedLobSystemInstanceDictionary GetLobSystemInstances()
            {
                // Each LOB system in this stub is also its own single instance, listed under its
                // own name, whereas a SharePoint LOB system can have several configured instances.
                return new InstanceDictionary { { Name, this } };
            }

            public IEnumerable<IEntity> GetEntities()
            {
                return Entities.Cast<IEntity>().ToList();
            }
        }

        private class Entity : IEntity
        {
            private readonly DataTable rows;

            internal Entity(string entityNamespace, string name, DataTable rows)
            {
                Namespace = entityNamespace;
                Name = name;
                this.rows = rows;
            }

            public string Name { get; private set; }

            public string Namespace { get; private set; }

            /// <summary>
            /// This stub always returns an empty list, unlike SharePoint, which returns the filters
            /// described for the entity's default finder.
            /// </summary>
            public IFilterCollection GetDefaultFinderFilters()
            {
                return new FilterCollection();
            }

            /// <summary>
            /// This stub ignores both arguments and returns every seeded row, unlike SharePoint,
            /// which runs the entity's finder against the external system with the given filters
            /// and LOB system instance.
            /// </summary>
            public IEntityInstanceEnumerator FindFiltered(IFilterCollection filters, ILobSystemInstance lobSystemInstance)
            {
                return new InstanceEnumerator(rows);
            }
        }

        private class FilterCollection : ArrayList, IFilterCollection
        {
        }

        private class EntityInstance : IEntityInstance
        {
            internal EntityInstance(DataTable entityAsDataTable)
            {
                EntityAsDataTable = entityAsDataTable;
            }

            public DataTable EntityAsDataTable { get; private set; }
        }

        // One instance per row: a table of the entity's columns and BdcIdentity, holding the row.
        private class InstanceEnumerator : IEntityInstanceEnumerator
        {
            private readonly DataTable rows;
            private int index = -1;

            internal InstanceEnumerator(DataTable rows)
            {
                this.rows = rows;
            }

            public IEntityInstance Current
            {
                get
                {
                    DataTable table = rows.Clone();
                    table.Columns.Add("BdcIdentity", typeof(string));
                    DataRow row = table.Rows.Add(rows.Rows[index].ItemArray);
                    // This stub uses the row's position as the identity, so the rows get "0", "1",
                    // "2" and so on, unlike SharePoint, where BdcIdentity is built from the
                    // instance's identifier values.
                    row["BdcIdentity"] = index.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    return new EntityInstance(table);
                }
            }

            object IEnumerator.Current
            {
                get { return Current; }
            }

            public bool MoveNext()
            {
                return ++index < rows.Rows.Count;
            }

            public void Reset()
            {
                index = -1;
            }

            public void Close()
            {
                index = rows.Rows.Count;
            }

            public void Dispose()
            {
                Close();
            }
        }
    }
}

namespace Microsoft.SharePoint.BusinessData.SharedService
{
    /// <summary>The farm's Business Data Connectivity service.</summary>
    public class BdcService : SPService
    {
        private BdcService()
        {
        }

        internal BdcService(SPFarm farm)
            : base("BdcService", farm)
        {
        }

        /// <summary>
        /// This stub ignores the service context and returns the one in-memory catalog to every
        /// caller, unlike SharePoint, which returns the catalog of the Business Data Connectivity
        /// service application that serves the context.
        /// </summary>
        public DatabaseBackedMetadataCatalog GetDatabaseBackedMetadataCatalog(SPServiceContext serviceContext)
        {
            return DatabaseBackedMetadataCatalog.Farm;
        }
    }
}

namespace Microsoft.SharePoint.Portal.WebControls
{
    /// <summary>Shows the instances of a BDC entity, named by its LOB system instance, namespace and name.</summary>
    public class BusinessDataListWebPart : Microsoft.SharePoint.WebPartPages.WebPart
    {
        [Personalizable]
        public string SystemInstance { get; set; }

        [Personalizable]
        public string EntityNamespace { get; set; }

        [Personalizable]
        public string Entity { get; set; }

        public ILobSystemInstance LobSystemInstance
        {
            get { return DatabaseBackedMetadataCatalog.Farm.GetLobSystem(SystemInstance).GetLobSystemInstances()[SystemInstance]; }
        }

        public IEntity BdcEntity
        {
            get { return DatabaseBackedMetadataCatalog.Farm.GetEntity(EntityNamespace, Entity); }
        }
    }
}
