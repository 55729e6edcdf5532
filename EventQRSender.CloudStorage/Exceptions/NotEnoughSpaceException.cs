/*
 * Raised by MegaApi when an upload exceeds the storage quota. The provider error is kept as the
 * inner exception.
 */
using System;


namespace EventQRSender.CloudStorage.Exceptions
{
    public class NotEnoughSpaceException : CloudStorageException
    {
        public NotEnoughSpaceException(Exception innerException) :
            base("Cloud storage soesn't have enough space", innerException)
        {
        }
    }
}
