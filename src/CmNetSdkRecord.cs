/*
 * Wraps an SDK Record so it can be handed out as an ICmRecord. The interface's plain properties
 * are forwarded to the CmRecordBaseX base, and the live Record is kept alongside for field access.
 * Custom fields are found by search clause name, first directly in the database and then through
 * the AdditionalFields of the record type held on the base, and are read back as a nullable long.
 * Refresh reloads the wrapped Record, either in place when the SDK version is 9 or later, or by
 * fetching it again by Uri and replacing the Record property.
 */
namespace ELDETIA
{
    using HP.HPTRIM.SDK;
    using MIVITIX_CM_Common;
    using MIVITIX_Logging;

    public class CmNetSdkRecord : CmRecordBaseX, ICmRecord
    {
        #region Constructors and Destructors

        # region Public Constructors

        public CmNetSdkRecord(Record record)
        {
            // The Record must be non-null, because GetFieldValueLong, GetFieldDefinition and
            // Refresh all dereference it without a check.
            this.Record = record;
        }

        #endregion


        #endregion

        #region Public Properties

        /// <summary>
        /// Refresh can swap this for a freshly fetched object, so callers should read the property
        /// again after a refresh instead of holding on to the old Record.
        /// </summary>
        public Record Record { get; set; }

        #endregion

        #region Public Interface Methods

        /// <summary>
        /// Returns null both when the field can't be resolved and when its value is neither a long
        /// nor an int, so null does not tell those cases apart.
        /// </summary>
        public long? GetFieldValueLong(string fieldSearchClauseName)
        {
            var fieldDef = this.GetFieldDefinition(fieldSearchClauseName);
            if (fieldDef == null)
            {
                Log.Error($"Unable to find field definition '{fieldSearchClauseName}'");
                return null;
            }

            var fieldValue = this.Record.GetFieldValue(fieldDef);

            // Long is tested before int, and an int value is widened to long on return.
            if (fieldValue.IsLong()) return fieldValue.AsLong();
            if (fieldValue.IsInt()) return fieldValue.AsInt();

            Log.Verbose($"Field '{fieldSearchClauseName}' isn't a long or an int");
            return null;
        }

        public FieldDefinition GetFieldDefinition(string fieldSearchClauseName)
        {
            // The first attempt treats the caller's string as a field definition name; the as cast
            // yields null for any other kind of object found.
            var fieldDef = this.Record.Database.FindTrimObjectByName(BaseObjectTypes.FieldDefinition, fieldSearchClauseName) as FieldDefinition;
            if (fieldDef == null)
            {
                // It didn't match one of the standard ones.
                // Let's see if the caller is correct.
                foreach (var f in this.RecordType.AdditionalFields)
                {
                    // This is an exact, case-sensitive match, and the first additional field with
                    // that search clause name wins; its Name is then used for the second database
                    // lookup.
                    if (f.SearchClauseName == fieldSearchClauseName)
                    {
                        fieldDef = this.Record.Database.FindTrimObjectByName(BaseObjectTypes.FieldDefinition, f.Name) as FieldDefinition;
                        break;
                    }
                }
            }

            return fieldDef;
        }

        public void Refresh()
        {
            try
            {
                if (ContentManagerNetSdk.AtLeastContentManagerVersion(9, 0, 0, 0))
                {
                    RefreshRecordV90Plus(this.Record);
                    return;
                }
            }
            catch (System.Exception e)
            {
                Log.Error(e, "Error during RefreshRecordV90Plus");
            }

            try
            {
                Log.Verbose("RecordRefreshPreV90");
                // Re-fetching by Uri gives a new Record object, so other references to the old
                // object keep their stale state.
                this.Record = this.Record.Database.FindTrimObjectByUri(BaseObjectTypes.Record, this.Record.Uri) as Record;
                return;
            }
            catch (System.Exception e)
            {
                // Failures are logged and swallowed, leaving Record as it was.
                Log.Error(e, "Error during RecordRefresh");
            }
        }

        #endregion

        #region Private methods

        private static void RefreshRecordV90Plus(Record record)
        {
            record.Refresh();
        }

        #endregion

        #region Interface ICmRecord

        /// <summary>
        /// The explicit ICmRecord members only forward to the base properties that MakeCmRecord
        /// fills in, so both views of a record see the same values.
        /// </summary>
        long ICmRecord.Uri
        {
            get { return base.Uri; }
            set { base.Uri = value; }
        }

        string ICmRecord.Number
        {
            get { return base.Number; }
            set { base.Number = value; }
        }

        string ICmRecord.Title
        {
            get { return base.Title; }
            set { base.Title = value; }
        }

        string ICmRecord.Extension
        {
            get { return base.Extension; }
            set { base.Extension = value; }
        }

        int ICmRecord.RevisionNumber
        {
            get { return base.RevisionNumber; }
            set { base.RevisionNumber = value; }
        }

        bool ICmRecord.IsContainer
        {
            get { return base.IsContainer; }
            set { base.IsContainer = value; }
        }

        bool ICmRecord.IsElectronic
        {
            get { return base.IsElectronic; }
            set { base.IsElectronic = value; }
        }

        CmRecordType ICmRecord.RecordType
        {
            get { return base.RecordType; }
            set { base.RecordType = value; }
        }

        CmContainer ICmRecord.Container
        {
            get { return base.Container; }
            set { base.Container = value; }
        }

        System.Collections.Generic.List<CmRelationship> ICmRecord.ChildRelationships
        {
            get { return base.ChildRelationships; }
            set { base.ChildRelationships = value; }
        }

        #endregion

    }
}
