// Stand-in for the CMS host's dynamic data store: records are kept as JSON, in memory, and in
// App_Data/{type}.json when the site runs in a web host. It is not the host; it lets the add-on's
// own code run.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using Newtonsoft.Json;

namespace EPiServer.Data
{
    public class Identity
    {
        public Guid ExternalId { get; set; }
        public static Identity NewIdentity() { return new Identity { ExternalId = Guid.NewGuid() }; }
    }

    /// <summary>The host's data module; plug-ins that use the store depend on it.</summary>
    [EPiServer.Framework.InitializableModule]
    public class DataInitialization : EPiServer.Framework.IInitializableModule
    {
        public void Initialize(EPiServer.Framework.Initialization.InitializationEngine context) { }
        public void Uninitialize(EPiServer.Framework.Initialization.InitializationEngine context) { }
    }
}

namespace EPiServer.Data.Providers
{
    /// <summary>Where the stores keep their records.</summary>
    public static class DataStoreProvider
    {
        public static string Folder =>
            HttpRuntime.AppDomainAppId == null ? null : Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data");
    }
}

namespace EPiServer.Data.Dynamic
{
    [AttributeUsage(AttributeTargets.Class)]
    public class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyRemapStore { get; set; }
        public bool AutomaticallyCreateStore { get; set; }
    }

    public class DynamicDataStore
    {
        private static readonly Dictionary<string, DynamicDataStore> Stores = new Dictionary<string, DynamicDataStore>();
        private readonly Dictionary<Guid, string> _records;
        private readonly string _file;

        private DynamicDataStore(string name)
        {
            var folder = Providers.DataStoreProvider.Folder;
            _file = folder == null ? null : Path.Combine(folder, name + ".json");
            _records = _file != null && File.Exists(_file)
                ? JsonConvert.DeserializeObject<Dictionary<Guid, string>>(File.ReadAllText(_file))
                : new Dictionary<Guid, string>();
        }

        internal static DynamicDataStore For(Type type)
        {
            lock (Stores)
            {
                if (!Stores.TryGetValue(type.FullName, out var store)) Stores[type.FullName] = store = new DynamicDataStore(type.FullName);
                return store;
            }
        }

        /// <summary>
        /// A fresh Identity is always assigned, so saving an object loaded from the store adds a
        /// second record; the host's store reuses an Id already set on the object and updates that
        /// record.
        /// </summary>
        public Identity Save(object value) { return Save(value, Identity.NewIdentity()); }

        public Identity Save(object value, Identity id)
        {
            value.GetType().GetProperty("Id")?.SetValue(value, id);
            lock (_records)
            {
                _records[id.ExternalId] = JsonConvert.SerializeObject(value);
                if (_file != null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_file));
                    File.WriteAllText(_file, JsonConvert.SerializeObject(_records));
                }
            }
            return id;
        }

        public IQueryable<T> Items<T>()
        {
            lock (_records) return _records.Values.Select(JsonConvert.DeserializeObject<T>).ToList().AsQueryable();
        }
    }

    public static class DynamicDataStoreExtensions
    {
        public static DynamicDataStore GetStore(this Type type) { return DynamicDataStore.For(type); }
    }
}
