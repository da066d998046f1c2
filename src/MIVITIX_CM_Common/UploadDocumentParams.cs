namespace MIVITIX_CM_Common
{
    using System.Collections.Generic;

    public class UploadDocumentParams
    {
        /// <summary>
        /// 0 makes a new record of RecordTypeUri.
        /// </summary>
        public long Uri { get; set; }

        public long RecordTypeUri { get; set; }

        /// <summary>
        /// 0 leaves the container as it is.
        /// </summary>
        public long ContainerUri { get; set; }

        public string Title { get; set; }

        public string FilePath { get; set; }

        public string Comments { get; set; }

        public bool MakeNewRevision { get; set; }

        public bool KeepBookedOut { get; set; }

        /// <summary>
        /// Related record uri to relationship name.
        /// </summary>
        public Dictionary<long, string> ChildRelationships { get; set; }
    }
}
