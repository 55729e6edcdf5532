using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.CloudStorage.CloudClients.Secrets;
using EventQRSender.CloudStorage.Exceptions;

namespace EventQRSender.Example
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            await Library(args);
        }

        /// <summary>
        /// dropbox TOKEN FOLDER FILE, or mega LOGIN PASSWORD FOLDER FILE: the library's jobs on one file.
        /// </summary>
        private static async Task Library(string[] args)
        {
            var client = args[0] == "dropbox"
                ? (CloudClient) new DropboxClient(new DropboxClientSecret(args[1]))
                : new MegaClient(new MegaClientSecret(args[1], args[2]));
            var folderName = args[args.Length - 2];
            var localFile = args[args.Length - 1];
            try
            {
                await client.Login();
            }
            catch (LoginFailedException exception)
            {
                Console.WriteLine(exception.Message + ": " + exception.InnerException?.Message);
                return;
            }

            var api = client.CloudeApi;
            var folder = (await api.GetAllFolders()).FirstOrDefault(f => f.Name == folderName) ?? await api.CreateFolder(folderName);
            api.UpdateFolderToWorkWith(folder);
            Console.WriteLine("Folder: " + folder.Name + " (" + folder.Id + ")");

            var name = Path.GetFileName(localFile);
            using (var stream = File.OpenRead(localFile))
                await api.UploadAsync(stream, name, new Progress<int>(p => Console.WriteLine("Uploaded " + p + "%")));
            foreach (var file in await api.GetFiles(true))
                Console.WriteLine("File: " + file.Name + " photo=" + file.IsPhoto + " video=" + file.IsVideo);

            var found = await api.GetFileByName(name);
            Console.WriteLine("Found: " + found.Name + " at " + found.WebPath);
            using (var preview = File.Create(localFile + ".preview"))
                await api.GetPreview(found.WebPath, preview);
            Console.WriteLine("Preview: " + new FileInfo(localFile + ".preview").Length + " bytes in " + localFile + ".preview");
            Console.WriteLine("Created link: " + await api.CreateSharedLink(name));
            Console.WriteLine("Shared link: " + await api.GetSharedLink(found.WebPath));
            var space = await api.GetSpaceInfo();
            Console.WriteLine("Space: " + space.Item1 + " of " + space.Item2 + " bytes used");

            var downloaded = new MemoryStream();
            await api.DownloadAsync(found.WebPath, downloaded, new Progress<int>(p => Console.WriteLine("Downloaded " + p + "%")));
            Console.WriteLine("Downloaded " + downloaded.Length + " bytes, same as sent: " + downloaded.ToArray().SequenceEqual(File.ReadAllBytes(localFile)));
            await api.DeleteAsync(name);
            Console.WriteLine("Deleted; found afterwards: " + (await api.GetFileByName(name) != null));
        }
    }
}
