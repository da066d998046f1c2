/*
 * Contract for a dataset connection. It reads records and record types by uri or query string, and
 * writes a record's file to a folder as a plain copy or as a checkout. It also uploads a file as a
 * new record or onto an existing one, moves a record into a container and sets a number or date
 * user field.
 */
namespace MIVITIX_CM_Common
{
    using System;
    using System.Collections.Generic;

    public interface ICmConnection
    {
        ICmRecord GetRecord(long uri, List<string> properties = null);

        List<ICmRecord> GetRecords(string queryString = "", List<string> properties = null);

        List<CmRecordType> GetRecordTypes(string queryString = "", List<string> properties = null);

        string Checkout(long uri, string destDir, string comments = "", string saveCheckoutPathAs = "");

        void UndoCheckout(long uri, string comments = "");

        string DownloadDocument(long uri, string destDir, string comments = "");

        long UploadDocument(UploadDocumentParams uploadParams);

        void UpdateParentContainer(long uri, long parentUri);

        /// <summary>
        /// The tests pass either the field's name or its search clause name here.
        /// </summary>
        void UpdateCustomField(ICmRecord record, string fieldName, long value);

        void UpdateCustomField(ICmRecord record, string fieldName, DateTime value);
    }
}
