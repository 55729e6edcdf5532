/*
 * Raised by the cloud clients when signing in fails. The underlying error is kept as the inner
 * exception.
 */
using System;

namespace EventQRSender.CloudStorage.Exceptions
{
    public class LoginFailedException : CloudStorageException
    {
        public LoginFailedException(Exception innerException) :
            base("Login to cloud storage has failed", innerException)
        {
        }
    }
}
