// Stand-in for the SharePoint host: part of the SharePoint stand-in, not the real product.
// The one farm of this process, its one server and its services. When WELTETIA_FARM names a file,
// the farm keeps there its persisted objects, feature definitions and active features, and loads
// them at start, as SharePoint keeps them in its configuration database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Security.Cryptography;
using System.Text;

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm : SPPersistedObject
    {
        private static readonly object Sync = new object();
        private static readonly string StateFile = Environment.GetEnvironmentVariable("WELTETIA_FARM");
        private static SPFarm local;

        private readonly SPFeatureDefinitionCollection featureDefinitions = new SPFeatureDefinitionCollection();
        private SPFeatureCollection features;

        private SPFarm(string name, Guid id)
            : base(name, null, id)
        {
        }

        /// <summary>The farm of this process, with its server, web service and web applications.</summary>
        public static SPFarm Local
        {
            get
            {
                lock (Sync)
                {
                    // Unlike SharePoint, whose SPFarm.Local is null on a machine not joined to a
                    // farm, this stub always builds a farm on first use.
                    if (local == null)
                    {
                        local = new SPFarm("SharePoint_Config", StableId("farm:" + Environment.MachineName));
                        local.features = new SPFeatureCollection(local);
                        local.Load();
                        local.Update();
                        new SPServer(Environment.MachineName, local).Update();
                        SPWebService.CreateServices(local);
                        new BusinessData.SharedService.BdcService(local).Update();
                    }
                    return local;
                }
            }
        }

        public SPServerCollection Servers
        {
            get { return new SPServerCollection(FindAll<SPServer>(Id)); }
        }

        public SPServiceCollection Services
        {
            get { return new SPServiceCollection(FindAll<SPService>(Id)); }
        }

        /// <summary>The build of SharePoint the farm runs, as the host sets it.</summary>
        public Version BuildVersion { get; set; }

        public SPFeatureDefinitionCollection FeatureDefinitions
        {
            get { return featureDefinitions; }
        }

        /// <summary>The features activated at farm scope.</summary>
        public SPFeatureCollection Features
        {
            get { return features; }
        }

        public SPPersistedObject GetObject(Guid id)
        {
            return FindById(id);
        }

        public SPPersistedObject GetObject(string name, Guid parentId, Type type)
        {
            return FindByName(name, parentId, type);
        }

        public override void Delete()
        {
            throw new InvalidOperationException("The local farm cannot be deleted.");
        }

        private void Load()
        {
            if (string.IsNullOrEmpty(StateFile) || !File.Exists(StateFile))
                return;
            object[] state;
            using (FileStream stream = File.OpenRead(StateFile))
                state = (object[])new BinaryFormatter().Deserialize(stream);
            Restore((Dictionary<Guid, Record>)state[0]);
            foreach (SPFeatureDefinition definition in (List<SPFeatureDefinition>)state[1])
                featureDefinitions.Restore(definition);
            foreach (Guid featureId in (List<Guid>)state[2])
                features.Restore(featureDefinitions[featureId]);
        }

        /// <summary>Writes the farm's file, if one is set.</summary>
        internal static void Persist()
        {
            lock (Sync)
            {
                if (string.IsNullOrEmpty(StateFile) || local == null)
                    return;
                object[] state = { Copies(), local.featureDefinitions.ToList(), local.features.Select(f => f.DefinitionId).ToList() };
                using (FileStream stream = File.Create(StateFile))
                    new BinaryFormatter().Serialize(stream, state);
            }
        }

        // A Guid that stays the same for the same text, so ids survive a restart of the process.
        internal static Guid StableId(string text)
        {
            using (MD5 md5 = MD5.Create())
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }
    }

    public enum SPServerRole
    {
        Invalid,
        WebFrontEnd,
        Application,
        SingleServer
    }

    public class SPServer : SPPersistedObject
    {
        private SPServer()
        {
        }

        internal SPServer(string name, SPFarm farm)
            : base(name, farm, SPFarm.StableId("server:" + name))
        {
            Role = SPServerRole.SingleServer;
        }

        /// <summary>The server this process runs on.</summary>
        public static SPServer Local
        {
            get { return SPFarm.Local.Servers[Environment.MachineName]; }
        }

        public SPServerRole Role { get; set; }

        public string Address
        {
            get { return Name; }
        }

        /// <summary>The farm's services running here: the stand-in runs them all on its one server.</summary>
        public IEnumerable<SPServiceInstance> ServiceInstances
        {
            get
            {
                foreach (SPService service in SPFarm.Local.Services)
                    yield return new SPServiceInstance(this, service);
            }
        }
    }

    public class SPServiceInstance
    {
        internal SPServiceInstance(SPServer server, SPService service)
        {
            Server = server;
            Service = service;
        }

        public SPServer Server { get; private set; }

        public SPService Service { get; private set; }
    }

    public class SPServerCollection : IEnumerable<SPServer>
    {
        private readonly List<SPServer> servers;

        internal SPServerCollection(List<SPServer> servers)
        {
            this.servers = servers;
        }

        public int Count
        {
            get { return servers.Count; }
        }

        public SPServer this[string name]
        {
            get { return servers.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public IEnumerator<SPServer> GetEnumerator()
        {
            return servers.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public class SPService : SPPersistedObject
    {
        protected SPService()
        {
        }

        protected SPService(string name, SPFarm farm)
            : base(name, farm)
        {
        }

        internal SPService(string name, SPFarm farm, Guid id)
            : base(name, farm, id)
        {
        }
    }

    public class SPServiceCollection : IEnumerable<SPService>
    {
        private readonly List<SPService> services;

        internal SPServiceCollection(List<SPService> services)
        {
            this.services = services;
        }

        public int Count
        {
            get { return services.Count; }
        }

        public SPService this[string name]
        {
            get { return services.Find(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public T GetValue<T>() where T : SPService
        {
            return (T)services.Find(s => s is T);
        }

        /// <summary>The service of the type with the name; the empty name stands for the type's default service.</summary>
        public T GetValue<T>(string name) where T : SPService
        {
            return (T)services.Find(s => s is T && (string.IsNullOrEmpty(name) || string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase)));
        }

        public IEnumerator<SPService> GetEnumerator()
        {
            return services.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
