/*
 * One record's data as settable properties, the same set ICmRecord declares, so a subclass only
 * has to add that interface's two methods, as the tests' OtherRecord does.
 */
namespace MIVITIX_CM_Common
{
    using System.Collections.Generic;

    public class CmRecordBaseX
    {
        public long Uri { get; set; }

        public string Number { get; set; }

        public string Title { get; set; }

        public string Extension { get; set; }

        public int RevisionNumber { get; set; }

        public bool IsContainer { get; set; }

        public bool IsElectronic { get; set; }

        public CmRecordType RecordType { get; set; }

        public CmContainer Container { get; set; }

        /// <summary>
        /// Starts as an empty list, not null, so callers can add to it or count it without a check.
        /// </summary>
        public List<CmRelationship> ChildRelationships { get; set; } = new List<CmRelationship>();
    }
}
