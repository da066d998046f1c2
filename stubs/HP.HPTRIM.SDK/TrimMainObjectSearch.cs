// Stand-in for the Content Manager .NET SDK and its server (not the real ones): a search over
// a dataset's saved records or its record types.
namespace HP.HPTRIM.SDK
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;

    public class TrimMainObjectSearch : IEnumerable
    {
        private readonly Database database;
        private readonly BaseObjectTypes objectType;
        private string clause = "";
        private string value = "";

        public TrimMainObjectSearch(Database database, BaseObjectTypes objectType)
        {
            this.database = database;
            this.objectType = objectType;
        }

        /// <summary>
        /// "" or "all", "uri:N"; for records "title:word" and "number:X", for record types
        /// "name:word". Any other clause throws.
        /// </summary>
        public void SetSearchString(string searchString)
        {
            var parts = searchString.Split(new[] { ':' }, 2);
            this.clause = parts[0].Trim().ToLowerInvariant();
            this.value = parts.Length > 1 ? parts[1].Trim() : "";

            var clauses = this.objectType == BaseObjectTypes.Record ? new[] { "", "all", "uri", "title", "number" } : new[] { "", "all", "uri", "name" };
            if (!clauses.Contains(this.clause))
            {
                throw new ArgumentException($"Unknown search clause '{this.clause}'");
            }
        }

        public IEnumerator GetEnumerator()
        {
            var store = this.database.Store;
            var candidates = this.objectType == BaseObjectTypes.Record
                ? store.Records.Keys.Select(uri => (object)new Record(this.database, uri))
                : store.RecordTypes;
            return candidates.Where(this.Matches).ToList().GetEnumerator();
        }

        private bool Matches(object candidate)
        {
            var record = candidate as Record;
            var recordType = candidate as RecordType;
            switch (this.clause)
            {
                case "uri":
                    return (record?.Uri ?? recordType.Uri).ToString() == this.value;
                case "title":
                    return (record.Title ?? "").IndexOf(this.value, StringComparison.OrdinalIgnoreCase) >= 0;
                case "number":
                    return record.Number == this.value;
                case "name":
                    return recordType.Name.IndexOf(this.value, StringComparison.OrdinalIgnoreCase) >= 0;
                default:
                    return true;
            }
        }
    }
}
