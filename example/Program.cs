/*
 * Command-line run through the library. It prints the SDK version and the configured datasets,
 * then connects to the default dataset, or to one picked interactively when GetDefaultDatabase
 * gives null. Each file argument is uploaded as a new record of the first record type. It then
 * lists the dataset's records and downloads the first upload into the folder named by the first
 * argument. Exit code 2 means too few arguments, 1 a failed connect and 0 success.
 */
namespace ELDETIA.Example
{
    using System;
    using System.IO;
    using System.Linq;
    using MIVITIX_CM_Common;

    /// <summary>
    /// A caller of the library: uploads files to the default dataset (or the one picked), lists
    /// its records and downloads the first upload.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: mono Example.exe <download folder> <file to upload>...");
                return 2;
            }

            Console.WriteLine($"SDK version: {ContentManagerNetSdk.NetSdkCheck()}");
            foreach (var db in ContentManagerNetSdk.GetDatabases())
            {
                Console.WriteLine($"Dataset {db.Id} '{db.Name}' on {db.Server}:{db.Port}{(db.IsDefault ? " (default)" : "")}");
            }

            ContentManagerNetSdk connection;
            // BrowseDatabase is called only when GetDefaultDatabase gives null.
            var response = ContentManagerNetSdk.Connect(ContentManagerNetSdk.GetDefaultDatabase() ?? ContentManagerNetSdk.BrowseDatabase(IntPtr.Zero), out connection);
            if (!response.Success)
            {
                Console.WriteLine($"Connect failed: {response.Message}");
                return 1;
            }

            using (connection)
            {
                Console.WriteLine($"Connected to {connection}");
                // First throws when the dataset has no record types.
                var recordType = connection.GetRecordTypes().First();
                // ToList runs every upload here, before the listing below, and keeps the new uris
                // in argument order, so uploads[0] is the first file's record.
                var uploads = args.Skip(1).Select(file => connection.UploadDocument(new UploadDocumentParams
                {
                    RecordTypeUri = recordType.Uri,
                    Title = Path.GetFileNameWithoutExtension(file),
                    FilePath = file,
                })).ToList();

                foreach (var record in connection.GetRecords())
                {
                    Console.WriteLine($"Record {record.Uri} {record.Number} '{record.Title}' .{record.Extension} revision {record.RevisionNumber} ({record.RecordType.Name})");
                }

                // CreateDirectory does not fail on a folder that already exists.
                Directory.CreateDirectory(args[0]);
                Console.WriteLine($"Downloaded to {connection.DownloadDocument(uploads[0], args[0])}");
            }

            return 0;
        }
    }
}
