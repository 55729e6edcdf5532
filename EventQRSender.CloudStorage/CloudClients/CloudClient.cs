/*
 * Base class for storage-provider clients. A subclass logs in and sets CloudeApi for file
 * operations. Each instance also holds a unique temporary directory path, which Dispose removes.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients.Secrets;
using EventQRSender.CloudStorage.Entities;
using EventQRSender.CloudStorage.Exceptions;
using EventQRSender.CloudStorage.FileAPIs;
using MegaApiClient = CG.Web.MegaApiClient.MegaApiClient;

namespace EventQRSender.CloudStorage.CloudClients
{
    public abstract class CloudClient
    {
        public abstract CloudApi CloudeApi { get; protected internal set; }
        protected internal readonly string TempPath;

        public abstract Task Login();
        public abstract Task Logout();

        public CloudClient()
        {
            // The new GUID keeps instances from sharing a path. Nothing is created on disk here.
            TempPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        }

        public void Dispose()
        {
            try
            {
                // Any failure, such as the directory not existing, is swallowed.
                Directory.Delete(TempPath);
            }
            catch (Exception e)
            {
                // ignored
            }
        }
    }
}
