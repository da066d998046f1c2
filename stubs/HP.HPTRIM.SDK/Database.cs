// Stand-in for the Content Manager .NET SDK and its server (not the real ones): a dataset
// connection. All connections to one dataset in a process share one in-memory store.
namespace HP.HPTRIM.SDK
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    public class Database : IDisposable
    {
        private static readonly Dictionary<string, DatasetStore> Stores = new Dictionary<string, DatasetStore>();

        public string Id { get; set; }

        public string Name { get; set; }

        public string WorkgroupServerName { get; set; }

        public int WorkgroupServerPort { get; set; }

        public bool IsDefault { get; set; }

        public bool IsConnected => this.Store != null;

        public string ErrorMessage { get; private set; }

        internal DatasetStore Store { get; private set; }

        public void Connect()
        {
            var config = DatasetConfiguration.Load().Elements("Dataset").FirstOrDefault(d =>
                (string)d.Attribute("Id") == this.Id
                && (string)d.Attribute("Server") == this.WorkgroupServerName
                && (int)d.Attribute("Port") == this.WorkgroupServerPort);
            if (config == null)
            {
                this.ErrorMessage = $"Dataset '{this.Id}' not found on server '{this.WorkgroupServerName}' port {this.WorkgroupServerPort}";
                return;
            }

            lock (Stores)
            {
                DatasetStore store;
                if (!Stores.TryGetValue(this.Id, out store))
                {
                    Stores[this.Id] = store = new DatasetStore(config);
                }

                this.Store = store;
            }
        }

        /// <summary>
        /// objectType is ignored here and only field definitions are searched by name, while the
        /// SDK finds an object of the type asked for.
        /// </summary>
        public object FindTrimObjectByName(BaseObjectTypes objectType, string name)
        {
            return this.Store.FieldDefinitions.FirstOrDefault(f => f.Name == name);
        }

        /// <summary>
        /// objectType is ignored here and a Record is always built, which throws when none is saved
        /// under uri; the SDK gives an object of the type asked for.
        /// </summary>
        public object FindTrimObjectByUri(BaseObjectTypes objectType, long uri)
        {
            return new Record(this, uri);
        }

        public void Dispose()
        {
            this.Store = null;
        }
    }

    internal class DatasetStore
    {
        internal DatasetStore(XElement config)
        {
            this.FieldDefinitions = config.Elements("FieldDefinition").Select(f => new FieldDefinition(
                (long)f.Attribute("Uri"), (string)f.Attribute("Name"), (string)f.Attribute("SearchClauseName"), (string)f.Attribute("Format"))).ToList();
            this.RecordTypes = config.Elements("RecordType").Select(t => new RecordType(
                (long)t.Attribute("Uri"),
                (string)t.Attribute("Name"),
                this.FieldDefinitions.Where(f => ((string)t.Attribute("UserFields") ?? "").Split(',').Contains(f.Name)).ToList())).ToList();
        }

        internal List<FieldDefinition> FieldDefinitions { get; }

        internal List<RecordType> RecordTypes { get; }

        internal SortedDictionary<long, RecordState> Records { get; } = new SortedDictionary<long, RecordState>();

        internal long LastUri { get; set; }
    }
}
