using System;

namespace EventQRSender.CloudStorage.Exceptions
{
    /// <summary>
    /// Base of the errors that the cloud storage library reports, with the provider error inside.
    /// </summary>
    public class CloudStorageException : Exception
    {
        public CloudStorageException(string message, Exception innerException) :
            base(message, innerException)
        {
        }
    }
}
