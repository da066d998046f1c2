// Stand-in for the Content Manager .NET SDK (not the real one): the dataset configuration, read
// from Datasets.xml beside this assembly, and a console picker in place of the dataset dialog.
namespace HP.HPTRIM.SDK
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;

    public class DatasetConfiguration
    {
        public bool OpenDefaultDatabase => (bool)Load().Attribute("OpenDefaultDatabase");

        public List<Database> GetDatabases()
        {
            return Load().Elements("Dataset").Select(d => new Database
            {
                Id = (string)d.Attribute("Id"),
                Name = (string)d.Attribute("Name"),
                WorkgroupServerName = (string)d.Attribute("Server"),
                WorkgroupServerPort = (int)d.Attribute("Port"),
                IsDefault = (bool)d.Attribute("IsDefault"),
            }).ToList();
        }

        internal static XElement Load()
        {
            // CodeBase is where the assembly was loaded from, also when a test runner shadow copies it.
            var dir = Path.GetDirectoryName(new Uri(typeof(DatasetConfiguration).Assembly.CodeBase).LocalPath);
            return XElement.Load(Path.Combine(dir, "Datasets.xml"));
        }
    }

    public class DesktopHelper
    {
        /// <summary>
        /// Lists the datasets on standard output and reads an Id from standard input; a blank
        /// line, the end of input or an unknown Id cancel (null).
        /// </summary>
        public Database SelectDatabase(IntPtr parent)
        {
            var databases = new DatasetConfiguration().GetDatabases();
            foreach (var db in databases)
            {
                Console.WriteLine($"{db.Id}\t{db.Name}");
            }

            Console.Write("Dataset Id (blank to cancel): ");
            var id = Console.ReadLine()?.Trim();
            return databases.FirstOrDefault(db => db.Id == id);
        }
    }
}
