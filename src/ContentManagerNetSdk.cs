/*
 * Connects to a record-management database through the HP.HPTRIM.SDK library and serves records,
 * record types, document transfers and custom field updates through ICmConnection. Each public
 * static entry point first runs EnsureTrimInitialized, which registers an assembly resolver for
 * the SDK DLL found in the registry and then initializes the SDK application. Connect builds an
 * instance around a connected Database, which all instance methods share and Dispose releases.
 * Records and record types read from the SDK are copied into CmNetSdkRecord and CmRecordType
 * objects, and the record wrapper keeps the live Record for later field updates.
 */
namespace ELDETIA
{
    using HP.HPTRIM.SDK;
    using Microsoft.Win32;
    using MIVITIX_CM_Common;
    using MIVITIX_Logging;
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using System.Reflection;

    public class ContentManagerNetSdk : ICmConnection, IDisposable
    {
        #region Fields

        /// <summary>
        /// Set only through the private constructor called from ConnectEx, and cleared by Dispose;
        /// instance methods use it without a null check.
        /// </summary>
        private Database _db;
        /// <summary>
        /// Static, so the assembly resolver is registered at most once per process, however many
        /// connections are made.
        /// </summary>
        private static bool _assemblyResolutionHandled = false;

        #endregion

        #region Public methods

        /// <summary>
        /// Returns the SDK software version string, or null if initialization or the check throws.
        /// Unlike the other entry points, a missing install path is logged here instead of thrown.
        /// </summary>
        public static string NetSdkCheck()
        {
            try
            {
                EnsureTrimInitialized();
                return NetSdkCheckEx();
            }
            catch (Exception ex)
            {
                Log.Error($".NET SDK check failed: '{ex.Message}'");
                return null;
            }
        }

        /// <summary>
        /// The parent handle is passed to the SDK's database picker; null comes back when the user
        /// cancels.
        /// </summary>
        public static CmDatabase BrowseDatabase(IntPtr parent)
        {
            EnsureTrimInitialized();
            return BrowseDatabaseEx(parent);
        }

        public static CmDatabase GetDefaultDatabase()
        {
            EnsureTrimInitialized();
            return GetDefaultDatabaseEx();
        }

        public static List<CmDatabase> GetDatabases()
        {
            EnsureTrimInitialized();
            return GetDatabasesEx();
        }

        /// <summary>
        /// The instance comes back only through the out parameter, which stays null whenever the
        /// response reports failure.
        /// </summary>
        public static ConnectResponse Connect(CmDatabase database, out ContentManagerNetSdk netSdkConnection)
        {
            EnsureTrimInitialized();
            return ConnectEx(database, out netSdkConnection);
        }

        public static bool AtLeastContentManagerVersion(int major, int minor = 0, int build = 0, int revision = 0)
        {
            EnsureTrimInitialized();
            return AtLeastContentManagerVersionEx(major, minor, build, revision);
        }

        public ICmRecord GetRecord(long uri, List<string> properties = null)
        {
            var record = new Record(this._db, uri);
            return this.MakeCmRecord(record);
        }

        /// <summary>
        /// The query string goes straight to SetSearchString. Each hit passes through MakeCmRecord,
        /// which also reads the record type's user fields and the child relationships of every
        /// record.
        /// </summary>
        public List<ICmRecord> GetRecords(string queryString = "", List<string> properties = null)
        {
            const string CategoryName = "ContentManagerNetSdk-GetRecords";

            using (new LogTimer(CategoryName))
            {
                var search = new TrimMainObjectSearch(this._db, BaseObjectTypes.Record);
                search.SetSearchString(queryString);

                var recordList = new List<ICmRecord>();
                foreach (Record record in search)
                {
                    recordList.Add(this.MakeCmRecord(record));
                }

                return recordList;
            }
        }

        public List<CmRecordType> GetRecordTypes(string queryString = "", List<string> properties = null)
        {
            const string CategoryName = "ContentManagerNetSdk-GetRecordTypes";

            using (new LogTimer(CategoryName))
            {
                var search = new TrimMainObjectSearch(this._db, BaseObjectTypes.RecordType);
                search.SetSearchString(queryString);

                var cmRecordTypeLst = new List<CmRecordType>();
                foreach (RecordType recordType in search)
                {
                    cmRecordTypeLst.Add(this.MakeCmRecordType(recordType));
                }

                Log.Verbose($"ContentManagerNetSdk - Found {cmRecordTypeLst.Count} record types");
                return cmRecordTypeLst;
            }
        }

        /// <summary>
        /// GetDocument with true checks the document out to a file named by GetFileName, then Save
        /// persists the checkout state. The returned path is the one GetDocument reports.
        /// </summary>
        public string Checkout(long uri, string destDir, string comments = "", string saveCheckoutPathAs = "")
        {
            const string CategoryName = "ContentManagerNetSdk-Checkout";

            using (new LogTimer(CategoryName))
            {
                // An empty string is rejected with the same ArgumentNullException as null.
                if (string.IsNullOrEmpty(destDir))
                {
                    throw new ArgumentNullException(nameof(destDir));
                }

                var record = new Record(this._db, uri);

                var destFilePath = System.IO.Path.Combine(destDir, GetFileName(record));
                var checkoutPath = record.GetDocument(destFilePath, true, comments, saveCheckoutPathAs);
                Log.Verbose($"Checked record out to '{checkoutPath}'");

                record.Save();

                return checkoutPath;
            }
        }

        public void UndoCheckout(long uri, string comments = "")
        {
            const string CategoryName = "ContentManagerNetSdk-UndoCheckout";

            using (new LogTimer(CategoryName))
            {
                var record = new Record(this._db, uri);

                // UndoCheckout changes the record in memory only; the Save after it makes the
                // change persistent.
                record.UndoCheckout(comments);
                record.Save();
            }
        }

        /// <summary>
        /// Works like Checkout but passes false and an empty save path to GetDocument, and skips
        /// Save because nothing on the record changes.
        /// </summary>
        public string DownloadDocument(long uri, string destDir, string comments = "")
        {
            const string CategoryName = "ContentManagerNetSdk-DownloadDocument";

            using (new LogTimer(CategoryName))
            {
                if (string.IsNullOrEmpty(destDir))
                {
                    throw new ArgumentNullException(nameof(destDir));
                }

                var record = new Record(this._db, uri);

                var destFilePath = System.IO.Path.Combine(destDir, GetFileName(record));
                var downloadPath = record.GetDocument(destFilePath, false, comments, "");
                Log.Verbose($"Downloaded record document to '{downloadPath}'");

                return downloadPath;
            }
        }

        /// <summary>
        /// Returns the Uri of the updated or newly created record. The private GetRecord overload
        /// decides which: an existing record when uploadParams.Uri is non-zero, otherwise a new
        /// record of RecordTypeUri.
        /// </summary>
        public long UploadDocument(UploadDocumentParams uploadParams)
        {
            const string CategoryName = "ContentManagerNetSdk-UploadDocument";

            using (new LogTimer(CategoryName))
            {
                using (new LogTimer(CategoryName))
                {
                    var record = this.GetRecord(uploadParams);

                    // The title is only overwritten when a non-empty one is supplied.
                    if (!string.IsNullOrEmpty(uploadParams.Title))
                    {
                        record.Title = uploadParams.Title;
                    }

                    // Keys are related record Uris and values are relationship type names. A name
                    // that doesn't parse is logged and skipped, and the remaining relationships
                    // are still attached.
                    if (uploadParams.ChildRelationships != null && uploadParams.ChildRelationships.Any())
                    {
                        foreach (var rel in uploadParams.ChildRelationships)
                        {
                            var relatedRecord = new Record(this._db, rel.Key);

                            RecordRelationshipType type;
                            if (!Enum.TryParse(rel.Value, out type))
                            {
                                Log.Error($"Failed to convert '{rel.Value}' to RecordRelationshipType enum value");
                                continue;
                            }

                            record.AttachRelationship(relatedRecord, type);
                        }
                    }


                    // A ContainerUri of 0 leaves the record's current container unchanged.
                    if (uploadParams.ContainerUri != 0) record.Container = new Record(this._db, uploadParams.ContainerUri);

                    // If the record has an existing date created we'll
                    // need to handle that after the SetDocument() call
                    var existingDateCreated = record.DateCreated;

                    // SetDocument() sets DateCreated to Now()
                    // and it can't be overwritten.
                    var doc = new InputDocument(uploadParams.FilePath);
                    // The revision, keep-booked-out and comment options pass straight through to
                    // the SDK.
                    record.SetDocument(doc, uploadParams.MakeNewRevision, uploadParams.KeepBookedOut, uploadParams.Comments);

                    // Now we can restore the DateCreated value if we need to
                    if(existingDateCreated.IsClear)
                    {
                        // A clear creation date means there was none to keep, as for a new record,
                        // so the current time is used instead.
                        existingDateCreated = new TrimDateTime(System.DateTime.Now);
                    }

                    record.DateCreated = existingDateCreated;
                    // Handle when this field is null too.
                    if (record.LastActionDate < record.DateCreated)
                    {
                        // For example, if the restored creation date is later than the last action
                        // date, the last action date is raised to match, so it is never earlier.
                        record.LastActionDate = record.DateCreated;
                    }

                    // A single Save persists the title, relationships, container, document and
                    // dates set above.
                    record.Save();

                    return record.Uri;
                }
            }
        }

        public void UpdateParentContainer(long uri, long parentUri)
        {
            const string CategoryName = "ContentManagerNetSdk-UpdateParentContainer";

            using (new LogTimer(CategoryName))
            {
                // Only the container link changes, and Save makes it persistent.
                var record = new Record(this._db, uri);
                record.Container = new Record(this._db, parentUri);
                record.Save();
            }
        }

        /// <summary>
        /// Only records made by this class can be updated; any other ICmRecord makes
        /// CastToNetSdkRecord throw ArgumentException.
        /// </summary>
        public void UpdateCustomField(ICmRecord record, string fieldName, long value)
        {
            const string CategoryName = "ContentManagerNetSdk-UpdateCustomField-Long";

            using (new LogTimer(CategoryName))
            {
                var netSdkRecord = CastToNetSdkRecord(record);
                var fieldDef = netSdkRecord.GetFieldDefinition(fieldName);
                var fieldValue = new UserFieldValue(value);
                this.UpdateCustomFieldEx(netSdkRecord, fieldDef, fieldValue);
            }
        }

        public void UpdateCustomField(ICmRecord record, string fieldName, System.DateTime value)
        {
            const string CategoryName = "ContentManagerNetSdk-UpdateCustomField-DateTime";

            using (new LogTimer(CategoryName))
            {
                var netSdkRecord = CastToNetSdkRecord(record);
                var fieldDef = netSdkRecord.GetFieldDefinition(fieldName);
                var fieldValue = new UserFieldValue(value);
                this.UpdateCustomFieldEx(netSdkRecord, fieldDef, fieldValue);
            }
        }

        #endregion

        public override string ToString()
        {
            return $"DB '{this._db.Id}' on Server '{this._db.WorkgroupServerName}' (.NET SDK)";
        }

        #region Method Helpers

        /// <summary>
        /// Private so that only ConnectEx creates instances, and only after the database has
        /// connected.
        /// </summary>
        private ContentManagerNetSdk(Database database)
        {
            this._db = database;
        }

        private Record GetRecord(UploadDocumentParams uploadParams)
        {
            // A new record of the given type stays unsaved until UploadDocument calls Save.
            if (uploadParams.Uri != 0) return new Record(this._db, uploadParams.Uri);

            var rt = new RecordType(this._db, uploadParams.RecordTypeUri);
            return new Record(this._db, rt);
        }

        private CmNetSdkRecord CastToNetSdkRecord(ICmRecord record)
        {
            // Only the wrapper carries the live SDK Record that field updates need.
            var netSdkRecord = record as CmNetSdkRecord;
            if (netSdkRecord == null)
            {
                Log.Error("Record isn't an Content Manager .NET SDK record");
                throw new ArgumentException("Record isn't an Content Manager .NET SDK record", nameof(record));
            }

            return netSdkRecord;
        }

        private void UpdateCustomFieldEx(CmNetSdkRecord netSdkRecord, FieldDefinition fieldDef, UserFieldValue value)
        {
            // Refresh may replace netSdkRecord.Record, so the Record property is read again after
            // it, and the value is set and saved on the refreshed object.
            netSdkRecord.Refresh();

            netSdkRecord.Record.SetFieldValue(fieldDef, value);

            netSdkRecord.Record.Save();
        }


        private ICmRecord MakeCmRecord(Record record)
        {
            const string CategoryName = "ContentManagerNetSdk-MakeCmRecord";

            using (new LogTimer(CategoryName))
            {
                // Scalar values are copied into the base properties, while the Record itself stays
                // on the wrapper for GetFieldDefinition and UpdateCustomFieldEx.
                var cmRecord = new CmNetSdkRecord(record)
                {
                    Uri = record.Uri,
                    Title = record.Title,
                    Number = record.Number,
                    Extension = record.Extension,
                    IsContainer = record.IsContainer,
                    IsElectronic = record.IsElectronic,
                    RevisionNumber = record.RevisionNumber,
                    RecordType = this.MakeCmRecordType(record.RecordType),
                };

                // Obtain container (if there is one)
                if (record.Container != null)
                {
                    // Only the container's Uri is carried over.
                    cmRecord.Container = new CmContainer
                    {
                        Uri = record.Container.Uri,
                    };
                }

                // Obtain child rels
                foreach (RecordRelationship rel in record.ChildRelationships)
                {
                    cmRecord.ChildRelationships.Add(this.MakeCmRelationship(rel));
                }

                return cmRecord;
            }
        }

        private CmRecordType MakeCmRecordType(RecordType recordType)
        {
            // The user fields become AdditionalFields, which CmNetSdkRecord.GetFieldDefinition
            // searches by SearchClauseName.
            var cmRecordType = new CmRecordType()
            {
                Uri = recordType.Uri,
                Name = recordType.Name,
            };

            foreach (FieldDefinition fieldDef in recordType.UserFields)
            {
                var cmFieldDef = new CmFieldDef()
                {
                    Uri = fieldDef.Uri,
                    Name = fieldDef.Name,
                    SearchClauseName = fieldDef.SearchClauseName,
                };

                cmRecordType.AdditionalFields.Add(cmFieldDef);
            }

            return cmRecordType;
        }

        private CmRelationship MakeCmRelationship(RecordRelationship recordRelationship)
        {
            return new CmRelationship()
            {
                RelatedRecordUri = recordRelationship.RelatedRecord.Uri,
                RelationType = recordRelationship.RelationType.ToString(),
            };
        }

        #endregion

        #region Method Helpers with separated dependencies

        # region Initialization Helpers

        /// <summary>
        /// The resolver must be in place before any method that refers to SDK types runs. That is
        /// why SDK calls sit in separate Ex methods: the runtime loads the SDK assembly when it
        /// compiles such a method, not when it compiles this one.
        /// </summary>
        private static void EnsureTrimInitialized()
        {
            HandleNetSdkAssemblyResolution();
            EnsureTrimInitializedEx();
        }

        private static void EnsureTrimInitializedEx()
        {
            // HasBeenInitialized keeps repeated entry-point calls from initializing the SDK again.
            if (!TrimApplication.HasBeenInitialized)
            {
                TrimApplication.Initialize();
            }
        }

        #endregion

        private static string NetSdkCheckEx()
        {
            return TrimApplication.SoftwareVersion;
        }

        private static CmDatabase BrowseDatabaseEx(IntPtr parent)
        {
            var selected = new DesktopHelper().SelectDatabase(parent);
            if(selected == null)
            {
                //User canceled.
                return null;
            }

            CmDatabase database = new CmDatabase();
            database.Id = selected.Id;
            database.Server = selected.WorkgroupServerName;
            database.Port = selected.WorkgroupServerPort;

            // The selected SDK database is disposed once its Id, server and port have been copied
            // into the returned object.
            selected.Dispose();

            return database;
        }

        private static CmDatabase GetDefaultDatabaseEx()
        {
            // Returns null without listing databases when the configuration says not to open a
            // default database.
            if (!new DatasetConfiguration().OpenDefaultDatabase) return null;

            // Goes through the public GetDatabases, so initialization runs again, which does
            // nothing after the first call. The first database flagged as default wins.
            var databases = GetDatabases();
            foreach (var database in databases)
            {
                if (database.IsDefault) return database;
            }

            return null;
        }
    

        private static List<CmDatabase> GetDatabasesEx()
        {
            var dbs = new List<CmDatabase>();

            var helper = new DatasetConfiguration();
            foreach (var db in helper.GetDatabases())
            {
                CmDatabase cmDb = new CmDatabase
                {
                    Name = db.Name,
                    Id = db.Id,
                    Server = db.WorkgroupServerName,
                    Port = db.WorkgroupServerPort,
                    IsDefault = db.IsDefault,
                };

                dbs.Add(cmDb);
                // Each SDK database object is disposed right after its values are copied.
                db.Dispose();
            }

            return dbs;
        }

        private static ConnectResponse ConnectEx(CmDatabase database, out ContentManagerNetSdk netSdkConnection)
        {
            // The out value is null on every failure path, including exceptions.
            netSdkConnection = null;
            Database db = null;

            try
            {
                // Unlike the OLE CM API we don't need to add user/password to the connection string
                // The SDK will automatically integrate with so that no username/password is needed.
                db = new Database()
                {
                    Id = database.Id,
                    WorkgroupServerName = database.Server,
                    WorkgroupServerPort = database.Port,
                };

                db.Connect();

                // A failed connection may not throw, so IsConnected is checked, and a fixed
                // message replaces an empty error message.
                if (!db.IsConnected)
                {
                    var msg = db.ErrorMessage;
                    if (string.IsNullOrEmpty(msg)) msg = "No error message supplied by Content Manager";

                    // The database is disposed before returning a failure, so no half-built
                    // instance escapes.
                    db.Dispose();
                    return new ConnectResponse(false, msg, null);
                }

                netSdkConnection = new ContentManagerNetSdk(db);

                return new ConnectResponse(true, "", null);
            }
            catch (System.Exception e)
            {
                db?.Dispose();
                // The exception is passed along in the response as well as its message.
                return new ConnectResponse(false, e.Message, e);
            }
        }

        private static bool AtLeastContentManagerVersionEx(int major, int minor = 0, int build = 0, int revision = 0)
        {
            return new Version(TrimApplication.SoftwareVersion) >= new Version(major, minor, build, revision);
        }

        private static string GetFileName(Record record)
        {
            // For example, Title "Report" with Extension "DOCX" gives "Report.docx" before
            // MakeSafeFileName cleans it.
            var extension = record.Extension.ToLower();
            return MiscHelper.MakeSafeFileName($"{record.Title}.{extension}");
        }

        # region .NET SDK Assembly Resolution
        private static void HandleNetSdkAssemblyResolution()
        {
            // once we've set up the resolution once, we don't need to do it again
            if (_assemblyResolutionHandled)
            {   
                return;
            }
            _assemblyResolutionHandled = true;

            // A missing install directory throws here, and that exception reaches callers of every
            // entry point except NetSdkCheck.
            var trimSDKinstallDir = FindInstalledTRIMPath();
            if( string.IsNullOrWhiteSpace(trimSDKinstallDir) )
            {
                throw new System.Exception("Unable to find path to HP.HPTRIM.SDK in registry.");
            }
            var pathToSdkDll = System.IO.Path.Combine(trimSDKinstallDir, "HP.HPTRIM.SDK.dll");
            // The lambda captures the DLL path, so the handler needs no other state.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => AssemblyResolveEventHandler(sender, args, pathToSdkDll);
        }

        static string FindInstalledTRIMPath()
        {
            // The local machine hive is searched before the current user hive, and in each hive
            // the first key path comes first. The first non-empty INSTALLDIR value wins.
            var hives = new [] {Registry.LocalMachine, Registry.CurrentUser};

            var subKeyPaths = new[]
            {
                @"SOFTWARE\Micro Focus\Content Manager\MSISettings",
                @"SOFTWARE\Hewlett-Packard\HP TRIM\MSISettings"
            };
            var settingName = "INSTALLDIR";

            foreach (var hive in hives)
            {
                foreach (var subKeyPath in subKeyPaths)
                {
                    // OpenSubKey gives null for a missing key, which the null-conditional call
                    // turns into a null installDir.
                    var subKey = hive.OpenSubKey(subKeyPath);
                    var installDir = subKey?.GetValue(settingName) as string;
                    if (!string.IsNullOrEmpty(installDir))
                    {
                        return installDir;
                    }
                }
            }

            return null;
        }

        static Assembly AssemblyResolveEventHandler(object sender, ResolveEventArgs args, string pathToSdkDll)
        {
            // This is a substring match on the requested name, so a request for any version of the
            // SDK assembly is answered with the installed DLL. For other names the handler returns
            // null, leaving them to other resolvers.
            if (args.Name.Contains("HP.HPTRIM.SDK"))
            {
                Log.Verbose($"Loading CM .NET SDK assembly: '{pathToSdkDll}'");
                return Assembly.LoadFrom(pathToSdkDll);
            }
            return null;
        }
        #endregion

        # endregion

        #region IDisposable Support
        private bool disposedValue = false;
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated Dispose calls do nothing after the first.
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (this._db != null)
                    {
                        this._db.Dispose();
                        // Clearing the field drops the reference to the disposed database;
                        // instance methods can't be used after this.
                        this._db = null;
                    }
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion

    }
}
