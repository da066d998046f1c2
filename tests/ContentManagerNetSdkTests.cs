/*
 * Checks ContentManagerNetSdk through its public calls: listing and picking datasets, connect and
 * dispose, upload, search, download, checkout, moving records and updating user fields. xUnit
 * builds a new instance for every test. So each test gets its own connection to the default
 * dataset and its own Guid-named temp folder, and Dispose closes that connection and deletes the
 * folder. Records come from Upload, which always reads a fresh file made by NewFile. Tests find
 * their records by uri or by a unique title, because records saved by earlier tests can still be
 * in the dataset.
 */
namespace ELDETIA.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using MIVITIX_CM_Common;
    using Xunit;

    /// <summary>
    /// Runs against the stand-in SDK, after stubs/install-sdk.sh has written its INSTALLDIR.
    /// </summary>
    public class ContentManagerNetSdkTests : IDisposable
    {
        /// <summary>
        /// Uri of the record type named 'Document'; GetRecordTypesFindsBySearchStringWithUserFields
        /// checks that it is 1.
        /// </summary>
        private const long DocumentType = 1;
        /// <summary>
        /// Made when the instance is built, and removed with its contents in Dispose. Uploaded
        /// files are written here and downloads land here.
        /// </summary>
        private readonly string tempDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
        private readonly ContentManagerNetSdk connection;

        public ContentManagerNetSdkTests()
        {
            // An assert in the constructor fails the test before its body runs, and shows the
            // connect message.
            var response = ContentManagerNetSdk.Connect(ContentManagerNetSdk.GetDefaultDatabase(), out this.connection);
            Assert.True(response.Success, response.Message);
        }

        public void Dispose()
        {
            // The connection is closed before its files are deleted.
            this.connection.Dispose();
            Directory.Delete(this.tempDir, true);
        }

        [Fact]
        public void NetSdkCheckAndVersionCompare()
        {
            // The version is expected in four parts. Then 9.4 must count as reached and 9.4.1 must
            // not.
            Assert.Equal("9.4.0.0", ContentManagerNetSdk.NetSdkCheck());
            Assert.True(ContentManagerNetSdk.AtLeastContentManagerVersion(9, 4));
            Assert.False(ContentManagerNetSdk.AtLeastContentManagerVersion(9, 4, 1));
        }

        [Fact]
        public void GetDatabasesAndTheDefault()
        {
            var databases = ContentManagerNetSdk.GetDatabases();
            // The datasets must come back in configured order, and Id 45 must be the only default.
            Assert.Equal(new[] { "Records", "Archive" }, databases.Select(d => d.Name));
            Assert.Equal("45", databases.Single(d => d.IsDefault).Id);
            Assert.Equal("Records", ContentManagerNetSdk.GetDefaultDatabase().Name);
        }

        [Fact]
        public void BrowseDatabaseReturnsThePickOrNullWhenCancelled()
        {
            // "46\n" feeds the console picker one line that picks dataset 46. The empty reader
            // that follows gives end of input, which must come back as null.
            Console.SetIn(new StringReader("46\n"));
            var picked = ContentManagerNetSdk.BrowseDatabase(IntPtr.Zero);
            Console.SetIn(new StringReader(""));
            Assert.Null(ContentManagerNetSdk.BrowseDatabase(IntPtr.Zero));

            ContentManagerNetSdk archive;
            Assert.True(ContentManagerNetSdk.Connect(picked, out archive).Success);
            // ToString must read "DB '<id>' on Server '<server>' (.NET SDK)".
            Assert.Equal("DB '46' on Server 'localhost' (.NET SDK)", archive.ToString());
        }

        [Fact]
        public void ConnectToAnUnknownDatasetFailsWithAMessage()
        {
            ContentManagerNetSdk unknown;
            // An Id that no configured dataset has. The failure message must name it, and no
            // connection may be handed out.
            var response = ContentManagerNetSdk.Connect(new CmDatabase { Id = "99", Server = "localhost", Port = 1137 }, out unknown);

            Assert.False(response.Success);
            Assert.Contains("99", response.Message);
            Assert.Null(unknown);
        }

        [Fact]
        public void UploadMakesARecordThenANewRevision()
        {
            // The second upload gives no Title but a .pdf file with MakeNewRevision. So the title
            // must stay 'Report', while the extension must follow the new file and the revision
            // must reach 2.
            var uri = this.Upload("Report", "v1");
            this.connection.UploadDocument(new UploadDocumentParams { Uri = uri, FilePath = this.NewFile("v2", "pdf"), MakeNewRevision = true });

            var record = this.connection.GetRecord(uri);
            Assert.Equal("Report", record.Title);
            Assert.Equal(new object[] { "pdf", 2, true }, new object[] { record.Extension, record.RevisionNumber, record.IsElectronic });
        }

        [Fact]
        public void UploadKeepsTheDateCreatedOfAnExistingRecord()
        {
            var uri = this.Upload("Dated", "v1");
            var created = this.SdkRecord(uri).DateCreated;
            // The pause means a DateCreated reset to now would differ from the first one, so
            // equality proves the date was kept.
            System.Threading.Thread.Sleep(20);
            this.connection.UploadDocument(new UploadDocumentParams { Uri = uri, FilePath = this.NewFile("v2") });

            // A clear date equals another clear date, so this rules out a match between two empty
            // values.
            Assert.False(created.IsClear);
            Assert.Equal(created, this.SdkRecord(uri).DateCreated);
        }

        [Fact]
        public void UploadSkipsUnknownRelationshipsAndKeepsTheContainerForZero()
        {
            var folder = this.Upload("Folder", "f");
            var other = this.Upload("Other", "o");
            // 'NotARelation' names no relationship type. It must be skipped without failing the
            // upload, leaving only the IsRelatedTo link to other.
            var uri = this.Upload("Child", "c", folder, new Dictionary<long, string> { { folder, "NotARelation" }, { other, "IsRelatedTo" } });
            // ContainerUri 0 must leave the container set by the first upload, here folder.
            this.connection.UploadDocument(new UploadDocumentParams { Uri = uri, FilePath = this.NewFile("c2"), ContainerUri = 0 });

            var record = this.connection.GetRecord(uri);
            Assert.Equal(folder, record.Container.Uri);
            var relationship = Assert.Single(record.ChildRelationships);
            Assert.Equal(new object[] { other, "IsRelatedTo" }, new object[] { relationship.RelatedRecordUri, relationship.RelationType });
        }

        [Fact]
        public void GetRecordWrapsItsTypeContainerAndNumber()
        {
            var folder = this.Upload("Box", "b");
            var record = this.connection.GetRecord(this.Upload("Letter", "l", folder));

            Assert.Equal("Document", record.RecordType.Name);
            // The first user field of 'Document' is Invoice Number, with search clause name
            // 'invoicenumber'.
            Assert.Equal("invoicenumber", record.RecordType.AdditionalFields[0].SearchClauseName);
            Assert.Equal(folder, record.Container.Uri);
            // Filing the letter in folder must make folder report itself as a container.
            Assert.True(this.connection.GetRecord(folder).IsContainer);
            Assert.Equal($"REC/{record.Uri}", record.Number);
        }

        [Fact]
        public void GetRecordsFindsBySearchString()
        {
            // The Guid in "N" form adds 32 hex digits, so only this record can match. Searching in
            // lower case then shows that the title match ignores case.
            var title = "Needle" + Guid.NewGuid().ToString("N");
            var uri = this.Upload(title, "n");

            Assert.Equal(uri, Assert.Single(this.connection.GetRecords("title:" + title.ToLower())).Uri);
            Assert.Equal(title, Assert.Single(this.connection.GetRecords("uri:" + uri)).Title);
        }

        [Fact]
        public void GetRecordTypesFindsBySearchStringWithUserFields()
        {
            var recordType = Assert.Single(this.connection.GetRecordTypes("name:doc"));

            Assert.Equal(DocumentType, recordType.Uri);
            Assert.Equal(new[] { "Invoice Number", "Page Count", "Review Date" }, recordType.AdditionalFields.Select(f => f.Name));
            // Two record types are expected in the default dataset, and 'name:doc' must match just
            // one of them.
            Assert.Equal(2, this.connection.GetRecordTypes().Count);
        }

        [Fact]
        public void DownloadDocumentCopiesUnderASafeTitle()
        {
            // '/' cannot be part of a file name, so the download must be named 'Q1_Q2', with the
            // .txt extension taken from the uploaded file.
            var uri = this.Upload("Q1/Q2", "content");

            var path = this.connection.DownloadDocument(uri, this.tempDir);

            Assert.Equal(Path.Combine(this.tempDir, "Q1_Q2.txt"), path);
            Assert.Equal("content", File.ReadAllText(path));
        }

        [Fact]
        public void CheckoutAndUndoCheckout()
        {
            var uri = this.Upload("Draft", "d");

            // Checkout returns the path of the file it wrote, so its text must be what was
            // uploaded.
            Assert.Equal("d", File.ReadAllText(this.connection.Checkout(uri, this.tempDir)));
            this.connection.UndoCheckout(uri);
            // The record is no longer checked out, so a second undo must throw.
            Assert.ThrowsAny<Exception>(() => this.connection.UndoCheckout(uri));
        }

        [Fact]
        public void UpdateParentContainerMovesTheRecord()
        {
            var uri = this.Upload("Loose", "l");
            var parent = this.Upload("Parent", "p");

            this.connection.UpdateParentContainer(uri, parent);

            Assert.Equal(parent, this.connection.GetRecord(uri).Container.Uri);
        }

        [Fact]
        public void UpdateCustomFieldByNameOrSearchClauseName()
        {
            var uri = this.Upload("Invoice", "i");
            var record = this.connection.GetRecord(uri);
            var date = new DateTime(2026, 1, 2, 3, 4, 5);

            // 12345678901 is beyond int's maximum of 2147483647, so the long overload must keep it
            // whole. The other two fields are named by search clause name, and the int 7 goes to
            // the long overload.
            this.connection.UpdateCustomField(record, "Invoice Number", 12345678901L);
            this.connection.UpdateCustomField(record, "pagecount", 7);
            this.connection.UpdateCustomField(record, "reviewdate", date);

            // The cast gives access to the underlying SDK record and to GetFieldDefinition.
            var saved = (CmNetSdkRecord)this.connection.GetRecord(uri);
            Assert.Equal(12345678901L, saved.GetFieldValueLong("invoicenumber"));
            // Looked up by field name rather than search clause name, and read back as a long.
            Assert.Equal(7L, saved.GetFieldValueLong("Page Count"));
            // Both sides go through ToString with the current culture, so the date's text must
            // match.
            Assert.Equal(date.ToString(), saved.Record.GetFieldValue(saved.GetFieldDefinition("reviewdate")).ToString());
            // An unknown field name must give null rather than throw, both for the definition and
            // for the value.
            Assert.Null(saved.GetFieldDefinition("nosuchfield"));
            Assert.Null(saved.GetFieldValueLong("nosuchfield"));
        }

        [Fact]
        public void RefreshShowsWhatWasSavedSince()
        {
            var uri = this.Upload("Before", "b");
            var record = (CmNetSdkRecord)this.connection.GetRecord(uri);
            // The update goes through the connection, not through this object, so the object keeps
            // 'Before' until Refresh.
            this.connection.UploadDocument(new UploadDocumentParams { Uri = uri, Title = "After", FilePath = this.NewFile("a") });

            record.Refresh();

            Assert.Equal("After", record.Record.Title);
        }

        [Fact]
        public void DisposeReleasesTheDataset()
        {
            ContentManagerNetSdk other;
            ContentManagerNetSdk.Connect(ContentManagerNetSdk.GetDefaultDatabase(), out other);
            // ToString is called while connected, for dataset 45.
            Assert.Equal("DB '45' on Server 'localhost' (.NET SDK)", other.ToString());

            other.Dispose();

            // Once disposed, the connection must fail on any further use.
            Assert.ThrowsAny<Exception>(() => other.GetRecords());
        }

        [Fact]
        public void BadArgumentsThrow()
        {
            // OtherRecord was not made by the connection, so updating it must be refused as a bad
            // argument.
            Assert.Throws<ArgumentException>(() => this.connection.UpdateCustomField(new OtherRecord(), "Page Count", 1));
            // An empty destDir, like a null one, must be rejected before the uri is looked at.
            Assert.Throws<ArgumentNullException>(() => this.connection.DownloadDocument(1, ""));
            Assert.Throws<ArgumentNullException>(() => this.connection.Checkout(1, null));
        }

        /// <summary>
        /// Makes a new record of type Document from a fresh file and returns its uri. containerUri
        /// 0 leaves it outside any container, and relationships may be null.
        /// </summary>
        private long Upload(string title, string content, long containerUri = 0, Dictionary<long, string> relationships = null)
        {
            return this.connection.UploadDocument(new UploadDocumentParams
            {
                RecordTypeUri = DocumentType,
                Title = title,
                FilePath = this.NewFile(content),
                ContainerUri = containerUri,
                ChildRelationships = relationships,
            });
        }

        /// <summary>
        /// The Guid name keeps files apart, and the extension becomes the record's Extension.
        /// </summary>
        private string NewFile(string content, string extension = "txt")
        {
            var path = Path.Combine(this.tempDir, $"{Guid.NewGuid()}.{extension}");
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Reaches the SDK record for data that ICmRecord does not carry, such as DateCreated.
        /// </summary>
        private HP.HPTRIM.SDK.Record SdkRecord(long uri)
        {
            return ((CmNetSdkRecord)this.connection.GetRecord(uri)).Record;
        }

        /// <summary>
        /// An ICmRecord that does not come from the connection.
        /// </summary>
        private class OtherRecord : CmRecordBaseX, ICmRecord
        {
            public long? GetFieldValueLong(string fieldSearchClauseName) => null;

            public void Refresh()
            {
            }
        }
    }
}
