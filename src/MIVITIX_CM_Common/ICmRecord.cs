/*
 * A record as connections hand it out and take it back: its data as settable properties, a
 * nullable long field read by search clause name, and Refresh to reload what was saved since.
 */
namespace MIVITIX_CM_Common
{
    using System.Collections.Generic;

    public interface ICmRecord
    {
        long Uri { get; set; }

        string Number { get; set; }

        string Title { get; set; }

        string Extension { get; set; }

        int RevisionNumber { get; set; }

        bool IsContainer { get; set; }

        bool IsElectronic { get; set; }

        CmRecordType RecordType { get; set; }

        CmContainer Container { get; set; }

        List<CmRelationship> ChildRelationships { get; set; }

        long? GetFieldValueLong(string fieldSearchClauseName);

        void Refresh();
    }
}
