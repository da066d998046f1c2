/*
 * Plain data for connecting: CmDatabase identifies a dataset by id, server and port, with a
 * display name and a default flag. ConnectResponse tells whether connecting worked, with a message
 * and any exception.
 */
namespace MIVITIX_CM_Common
{
    using System;

    public class CmDatabase
    {
        public string Name { get; set; }

        public string Id { get; set; }

        public string Server { get; set; }

        public int Port { get; set; }

        public bool IsDefault { get; set; }
    }

    public class ConnectResponse
    {
        public ConnectResponse(bool success, string message, Exception exception)
        {
            this.Success = success;
            this.Message = message;
            this.Exception = exception;
        }

        public bool Success { get; }

        public string Message { get; }

        public Exception Exception { get; }
    }
}
