/*
 * Data shapes for a record type with its user field definitions, for a container known only by
 * uri, and for a child relationship given as a related record uri plus the relation's name as
 * text.
 */
namespace MIVITIX_CM_Common
{
    using System.Collections.Generic;

    public class CmRecordType
    {
        public long Uri { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The record type's user fields.
        /// </summary>
        public List<CmFieldDef> AdditionalFields { get; set; } = new List<CmFieldDef>();
    }

    public class CmFieldDef
    {
        public long Uri { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The name a field goes by in searches; the tests look up 'invoicenumber' for the field
        /// named 'Invoice Number'.
        /// </summary>
        public string SearchClauseName { get; set; }
    }

    public class CmContainer
    {
        public long Uri { get; set; }
    }

    public class CmRelationship
    {
        public long RelatedRecordUri { get; set; }

        public string RelationType { get; set; }
    }
}
