// Stand-in for the Content Manager .NET SDK (not the real one): record types, field definitions,
// relationships, field values, dates and input documents.
namespace HP.HPTRIM.SDK
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class RecordType
    {
        public RecordType(Database database, long uri)
        {
            var configured = database.Store.RecordTypes.FirstOrDefault(t => t.Uri == uri);
            if (configured == null)
            {
                throw new InvalidOperationException($"No record type with uri {uri}");
            }

            this.Uri = uri;
            this.Name = configured.Name;
            this.UserFields = configured.UserFields;
        }

        internal RecordType(long uri, string name, List<FieldDefinition> userFields)
        {
            this.Uri = uri;
            this.Name = name;
            this.UserFields = userFields;
        }

        public long Uri { get; }

        public string Name { get; }

        public List<FieldDefinition> UserFields { get; }
    }

    public class FieldDefinition
    {
        internal FieldDefinition(long uri, string name, string searchClauseName, string format)
        {
            this.Uri = uri;
            this.Name = name;
            this.SearchClauseName = searchClauseName;
            this.Format = format;
        }

        public long Uri { get; }

        public string Name { get; }

        public string SearchClauseName { get; }

        internal string Format { get; }
    }

    public class RecordRelationship
    {
        internal RecordRelationship(Record relatedRecord, RecordRelationshipType relationType)
        {
            this.RelatedRecord = relatedRecord;
            this.RelationType = relationType;
        }

        public Record RelatedRecord { get; }

        public RecordRelationshipType RelationType { get; }
    }

    public class UserFieldValue
    {
        /// <summary>
        /// In this stub only long and DateTime values can be made outside the assembly, while the
        /// SDK's UserFieldValue also takes strings and other value types.
        /// </summary>
        public UserFieldValue(long value) : this((object)value)
        {
        }

        public UserFieldValue(DateTime value) : this((object)value)
        {
        }

        /// <summary>
        /// A null value is clear.
        /// </summary>
        internal UserFieldValue(object value)
        {
            this.Value = value;
        }

        internal object Value { get; }

        public bool IsLong() => this.Value is long;

        public long AsLong() => (long)this.Value;

        public bool IsInt() => this.Value is int;

        public int AsInt() => (int)this.Value;

        public override string ToString() => Convert.ToString(this.Value);
    }

    /// <summary>
    /// The default value is clear; a clear date is earlier than any other.
    /// </summary>
    public struct TrimDateTime
    {
        private readonly DateTime? value;

        public TrimDateTime(DateTime value)
        {
            this.value = value;
        }

        public bool IsClear => this.value == null;

        private long Ticks => this.value?.Ticks ?? -1;

        public static bool operator <(TrimDateTime left, TrimDateTime right) => left.Ticks < right.Ticks;

        public static bool operator >(TrimDateTime left, TrimDateTime right) => left.Ticks > right.Ticks;
    }

    public class InputDocument
    {
        public InputDocument(string path)
        {
            this.Path = path;
        }

        internal string Path { get; }
    }
}
