// Stand-in for the Content Manager .NET SDK and its server (not the real ones): a record, loaded
// from and saved to its dataset's in-memory store.
namespace HP.HPTRIM.SDK
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    public class Record
    {
        private RecordState state;

        /// <summary>
        /// Loads a saved record; throws when there is none.
        /// </summary>
        public Record(Database database, long uri)
        {
            this.Database = database;
            this.state = Load(database, uri);
        }

        /// <summary>
        /// A new record (Uri 0) that gets its uri and number when saved.
        /// </summary>
        public Record(Database database, RecordType recordType)
        {
            this.Database = database;
            this.state = new RecordState { RecordType = recordType };
        }

        public Database Database { get; }

        public long Uri => this.state.Uri;

        public string Number => this.state.Number;

        public string Title
        {
            get { return this.state.Title; }
            set { this.state.Title = value; }
        }

        public string Extension => this.state.Extension;

        public bool IsElectronic => this.state.Document != null;

        public int RevisionNumber => this.state.RevisionNumber;

        public bool IsContainer => this.Uri != 0 && this.Database.Store.Records.Values.Any(r => r.ContainerUri == this.Uri);

        public RecordType RecordType => this.state.RecordType;

        public Record Container
        {
            get { return this.state.ContainerUri == 0 ? null : new Record(this.Database, this.state.ContainerUri); }
            set { this.state.ContainerUri = value?.Uri ?? 0; }
        }

        public List<RecordRelationship> ChildRelationships => this.state.ChildRelationships;

        public TrimDateTime DateCreated
        {
            get { return this.state.DateCreated; }
            set { this.state.DateCreated = value; }
        }

        public TrimDateTime LastActionDate
        {
            get { return this.state.LastActionDate; }
            set { this.state.LastActionDate = value; }
        }

        public void AttachRelationship(Record relatedRecord, RecordRelationshipType relationshipType)
        {
            this.state.ChildRelationships.Add(new RecordRelationship(relatedRecord, relationshipType));
        }

        public UserFieldValue GetFieldValue(FieldDefinition fieldDefinition)
        {
            object value;
            this.state.Fields.TryGetValue(fieldDefinition.Name, out value);
            return new UserFieldValue(value);
        }

        /// <summary>
        /// Converts the value to the field's format: Number is an int, BigNumber a long.
        /// </summary>
        public void SetFieldValue(FieldDefinition fieldDefinition, UserFieldValue value)
        {
            // This stub treats every format other than Number and BigNumber as a date, while the
            // SDK also has text and other user field formats.
            var type = fieldDefinition.Format == "Number" ? typeof(int) : fieldDefinition.Format == "BigNumber" ? typeof(long) : typeof(DateTime);
            this.state.Fields[fieldDefinition.Name] = Convert.ChangeType(value.Value, type);
        }

        /// <summary>
        /// Keeps the file's bytes and extension and sets DateCreated to now; the record stays
        /// checked out only with keepBookedOut.
        /// </summary>
        public void SetDocument(InputDocument document, bool makeNewRevision, bool keepBookedOut, string comments)
        {
            if (makeNewRevision || !this.IsElectronic)
            {
                this.state.RevisionNumber++;
            }

            this.state.Document = File.ReadAllBytes(document.Path);
            this.state.Extension = Path.GetExtension(document.Path).TrimStart('.');
            this.state.DateCreated = new TrimDateTime(DateTime.Now);
            this.state.CheckedOut = keepBookedOut;
        }

        public string GetDocument(string outputDocumentName, bool checkout, string comments, string saveCheckoutPathAs)
        {
            if (!this.IsElectronic)
            {
                throw new InvalidOperationException($"Record {this.Uri} has no document");
            }

            File.WriteAllBytes(outputDocumentName, this.state.Document);
            this.state.CheckedOut |= checkout;
            return outputDocumentName;
        }

        public void UndoCheckout(string comments)
        {
            if (!this.state.CheckedOut)
            {
                throw new InvalidOperationException($"Record {this.Uri} is not checked out");
            }

            this.state.CheckedOut = false;
        }

        public void Save()
        {
            var store = this.Database.Store;
            lock (store)
            {
                // Here a new record is always numbered 'REC/' plus its uri, while the SDK builds
                // record numbers from the record type's numbering pattern.
                if (this.state.Uri == 0)
                {
                    this.state.Uri = ++store.LastUri;
                    this.state.Number = $"REC/{this.state.Uri}";
                }

                store.Records[this.state.Uri] = this.state.Copy();
            }
        }

        public void Refresh()
        {
            this.state = Load(this.Database, this.Uri);
        }

        private static RecordState Load(Database database, long uri)
        {
            RecordState saved;
            if (!database.Store.Records.TryGetValue(uri, out saved))
            {
                throw new InvalidOperationException($"No record with uri {uri}");
            }

            return saved.Copy();
        }
    }

    internal class RecordState
    {
        internal long Uri;
        internal string Number;
        internal string Title;
        internal string Extension = "";
        internal byte[] Document;
        internal int RevisionNumber;
        internal bool CheckedOut;
        internal long ContainerUri;
        internal RecordType RecordType;
        internal TrimDateTime DateCreated;
        internal TrimDateTime LastActionDate;
        internal List<RecordRelationship> ChildRelationships = new List<RecordRelationship>();
        internal Dictionary<string, object> Fields = new Dictionary<string, object>();

        internal RecordState Copy()
        {
            var copy = (RecordState)this.MemberwiseClone();
            copy.ChildRelationships = new List<RecordRelationship>(this.ChildRelationships);
            copy.Fields = new Dictionary<string, object>(this.Fields);
            return copy;
        }
    }
}
