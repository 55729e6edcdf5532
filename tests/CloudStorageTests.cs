using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using EventQRSender.CloudStorage.CloudClients;
using EventQRSender.CloudStorage.CloudClients.Secrets;
using EventQRSender.CloudStorage.Exceptions;
using EventQRSender.CloudStorage.FileAPIs;
using Xunit;

namespace EventQRSender.Tests
{
    public class CloudStorageTests
    {
        private static readonly byte[] Photo = Encoding.ASCII.GetBytes("photo bytes");

        /// <summary>
        /// ConcurrentBag lets Report be called from whatever thread the API reports on.
        /// </summary>
        private class Reports : IProgress<int>
        {
            public readonly ConcurrentBag<int> Values = new ConcurrentBag<int>();
            public void Report(int value) => Values.Add(value);
        }

        private static Task Upload(CloudApi api, string name, byte[] content, IProgress<int> progress = null)
        {
            // Each upload reads from a new MemoryStream over the bytes; progress defaults to null.
            return api.UploadAsync(new MemoryStream(content), name, progress);
        }

        [Fact]
        public async Task Dropbox_SignsInWithItsToken_AndRefusesAnUnknownOne()
        {
            var client = new DropboxClient(new DropboxClientSecret(Accounts.NewDropboxToken()));
            await client.Login();
            Assert.NotNull(await client.CloudeApi.GetAllFolders());

            var bad = new DropboxClient(new DropboxClientSecret("no-such-token"));
            // A refused token throws LoginFailedException and leaves CloudeApi null.
            await Assert.ThrowsAsync<LoginFailedException>(() => bad.Login());
            Assert.Null(bad.CloudeApi);
        }

        [Fact]
        public async Task Mega_SignsInWithLoginAndPassword_RefusesAWrongPassword_AndLogsOut()
        {
            var login = Accounts.NewMegaLogin("secret");
            await Assert.ThrowsAsync<LoginFailedException>(() => new MegaClient(new MegaClientSecret(login, "wrong")).Login());

            var client = new MegaClient(new MegaClientSecret(login, "secret"));
            await client.Login();
            Assert.NotNull(await client.CloudeApi.GetAllFolders());

            await client.Logout();
            // After Logout the same API object no longer serves calls; any exception type passes.
            await Assert.ThrowsAnyAsync<Exception>(() => client.CloudeApi.GetAllFolders());
        }

        [Theory]
        [InlineData("Dropbox")]
        [InlineData("Mega")]
        public async Task Folders_ListRootFirst_ThenTopLevelFolders_AndFilesGoToTheFolderWorkedWith(string provider)
        {
            var api = await Accounts.SignIn(provider);
            var created = await api.CreateFolder("Event");

            var folders = (await api.GetAllFolders()).ToList();
            Assert.True(folders[0].IsRoot);
            Assert.Equal(new[] {"Event"}, folders.Skip(1).Select(f => f.Name));
            Assert.Equal(created.Id, folders[1].Id);

            api.UpdateFolderToWorkWith(created);
            await Upload(api, "in-event.txt", Photo);
            // GetFiles lists only the working folder: the root shows nothing although a file sits
            // in Event.
            api.UpdateFolderToWorkWith(folders[0]);
            Assert.Empty(await api.GetFiles());
            api.UpdateFolderToWorkWith(created);
            Assert.Equal("in-event.txt", (await api.GetFiles()).Single().Name);

            // Names used elsewhere: no file of the folder is "Event", and no folder is "in-event.txt".
            await api.DeleteAsync("Event");
            // DeleteAsync works by name inside the working folder, so deleting "Event" from within
            // Event removes neither the file nor the folder itself.
            Assert.Equal("in-event.txt", (await api.GetFiles()).Single().Name);
            await api.CreateFolder("in-event.txt");
            // A folder may share a file's name; the names are sorted so the check does not depend
            // on listing order.
            Assert.Equal(new[] {"Event", "in-event.txt"}, (await api.GetAllFolders()).Skip(1).Select(f => f.Name).OrderBy(n => n));
        }

        [Theory]
        [InlineData("Dropbox")]
        [InlineData("Mega")]
        public async Task Files_UploadListFindDownloadAndDelete(string provider)
        {
            var api = await Accounts.SignIn(provider);
            var uploadProgress = new Reports();
            await Upload(api, "photo.jpg", Photo, uploadProgress);
            await Upload(api, "clip.mp4", new byte[10]);
            await Upload(api, "notes.txt", new byte[3]);
            // Reports are awaited rather than read at once, as they need not all have arrived when
            // the upload completes.
            Accounts.WaitUntil(() => uploadProgress.Values.Contains(100));

            var files = (await api.GetFiles(true)).OrderBy(f => f.Name).ToList();
            Assert.Equal(new[] {"clip.mp4", "notes.txt", "photo.jpg"}, files.Select(f => f.Name));
            // Sorted by name the files are clip.mp4, notes.txt and photo.jpg: only .jpg counts as
            // a photo, only .mp4 as a video, and .txt as neither.
            Assert.Equal(new[] {false, false, true}, files.Select(f => f.IsPhoto));
            Assert.Equal(new[] {true, false, false}, files.Select(f => f.IsVideo));

            var photo = await api.GetFileByName("photo.jpg");
            Assert.Equal(files[2].Id, photo.Id);
            Assert.Equal(files[2].WebPath, photo.WebPath);
            // An unknown name gives null rather than an exception.
            Assert.Null(await api.GetFileByName("missing.jpg"));

            var downloaded = new MemoryStream();
            var downloadProgress = new Reports();
            await api.DownloadAsync(photo.WebPath, downloaded, downloadProgress);
            Assert.Equal(Photo, downloaded.ToArray());
            Accounts.WaitUntil(() => downloadProgress.Values.Contains(100));

            await api.DeleteAsync("photo.jpg");
            Assert.Null(await api.GetFileByName("photo.jpg"));
            // Downloading a deleted file's path throws FileNotFoundException.
            await Assert.ThrowsAsync<FileNotFoundException>(() => api.DownloadAsync(photo.WebPath, new MemoryStream()));
        }

        [Theory]
        [InlineData("Dropbox", "DROPBOX_STUB_QUOTA")]
        [InlineData("Mega", "MEGA_STUB_QUOTA")]
        public async Task Upload_PastTheQuota_GivesNotEnoughSpace(string provider, string quotaSetting)
        {
            var api = await Accounts.SignIn(provider);
            // The quota is read from the environment at upload time, so setting it after sign-in
            // still applies.
            Environment.SetEnvironmentVariable(quotaSetting, "10");
            try
            {
                await Upload(api, "small.txt", new byte[6]);
                // 6 bytes used plus 6 more would make 12, past the limit of 10, so the second
                // upload is refused and stores nothing, leaving the figures at 6 used of 10.
                await Assert.ThrowsAsync<NotEnoughSpaceException>(() => Upload(api, "big.txt", new byte[6]));
                Assert.Equal(new Tuple<ulong, ulong>(6, 10), await api.GetSpaceInfo());
            }
            finally
            {
                // Clearing the variable keeps the limit from reaching later tests, which share
                // this environment.
                Environment.SetEnvironmentVariable(quotaSetting, null);
            }
        }

        [Theory]
        [InlineData("Dropbox")]
        [InlineData("Mega")]
        public async Task Previews_Links_AndSpace(string provider)
        {
            var api = await Accounts.SignIn(provider);
            await Upload(api, "photo.jpg", Photo);
            await Upload(api, "notes.txt", new byte[3]);
            var photo = await api.GetFileByName("photo.jpg");

            var preview = new MemoryStream();
            await api.GetPreview(photo.WebPath, preview);
            Assert.Equal(Photo, preview.ToArray());
            var noPreview = new MemoryStream();
            await api.GetPreview((await api.GetFileByName("notes.txt")).WebPath, noPreview);
            // A file that is not a photo gets no preview, so the stream stays empty.
            Assert.Equal(0, noPreview.Length);

            var created = await api.CreateSharedLink("photo.jpg");
            var link = await api.GetSharedLink(photo.WebPath);
            // Dropbox's CreateSharedLink returns the link GetSharedLink gives; Mega's returns
            // null, yet GetSharedLink still gives a downloadable link.
            if (provider == "Dropbox")
                Assert.Equal(created, link);
            else
                Assert.Null(created);
            Assert.Equal(Photo, new WebClient().DownloadData(link));

            var space = await api.GetSpaceInfo();
            // Used space is the 11 bytes of Photo plus the 3-byte notes file, 14 in all.
            Assert.Equal((ulong) Photo.Length + 3, space.Item1);
            Assert.True(space.Item2 > space.Item1);
        }
    }
}
