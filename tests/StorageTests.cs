/*
 * Checks the cloud storage service of a signed-in test Player: uploading streams, reading objects
 * back into memory, downloading them into a folder, and the error paths. Each test instance gets
 * its own temporary directory, which Download writes into and Dispose removes with all its
 * contents. Upload starts from a given stream position, Read copies a successful result's data
 * into a byte array, and TrickleStream makes the upload read its source in small pieces. The last
 * test drives a DownloadRemoteFileTask by hand to force its timeout state.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Carbon.Online;
using Host;
using Systems.Online.Epic.Storage.Tasks;
using Xunit;

namespace Systems.Online.Epic.Tests
{
    public class StorageTests : IDisposable
    {
        /// <summary>
        /// Set in a field initializer, so the new instance xUnit builds for each test gives every
        /// test a separate folder.
        /// </summary>
        readonly string mDir = Directory.CreateTempSubdirectory("storage-").FullName;

        public void Dispose() => Directory.Delete(mDir, true);

        static Player SignedIn(string name)
        {
            var player = new Player(name);
            Assert.Equal(RequestStatus.Success, player.SignIn().Status);
            return player;
        }

        static IRequest<string> Upload(Player player, string file, byte[] data, int position = 0)
        {
            // The stream's Position decides where the upload starts, and bytes before it are not
            // sent.
            return player.Run(player.Services.Storage.UploadStorageObject(player.Name, file, new MemoryStream(data) { Position = position }));
        }

        static byte[] Read(Player player, string file)
        {
            // Success is asserted first, since a failed read has a null result.
            var read = player.Run(player.Services.Storage.GetStorageObject(player.Name, file));
            Assert.Equal(RequestStatus.Success, read.Status);
            var copy = new MemoryStream();
            read.Result.Data.CopyTo(copy);
            return copy.ToArray();
        }

        IRequest Download(Player player, string file)
        {
            return player.Run(player.Services.Storage.DownloadStorageObject(player.Name, file, mDir));
        }

        // Hands out at most 1000 bytes a Read, as network and buffered streams may.
        sealed class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }
            /// <summary>
            /// Caps count at 1000, so the upload receives the whole source only by calling Read
            /// repeatedly until it returns 0.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1000));
        }

        [Fact]
        public void UploadThenReadBack()
        {
            var player = SignedIn("storage-read");
            var upload = Upload(player, "save", Encoding.UTF8.GetBytes("hello cloud"));
            Assert.Equal(RequestStatus.Success, upload.Status);
            // A successful upload yields the file name it was given.
            Assert.Equal("save", upload.Result);
            Assert.Equal("hello cloud", Encoding.UTF8.GetString(Read(player, "save")));

            // 3000 bytes counting 1, 2 and so on, wrapping past 255, so any misordering between
            // the 1000-byte reads would show in the comparison.
            byte[] data = Enumerable.Range(1, 3000).Select(i => (byte)i).ToArray();
            Assert.Equal(RequestStatus.Success, player.Run(player.Services.Storage.UploadStorageObject(player.Name, "trickle", new TrickleStream(data))).Status);
            Assert.Equal(data, Read(player, "trickle"));
        }

        [Fact]
        public void DownloadWritesTheFileIntoTheFolder()
        {
            var player = SignedIn("storage-download");
            Upload(player, "save", Encoding.UTF8.GetBytes("hello folder"));
            Assert.Equal(RequestStatus.Success, Download(player, "save").Status);
            Assert.Equal("hello folder", File.ReadAllText(Path.Combine(mDir, "save")));
            // Into a folder that does not exist: the request ends in error.
            var none = player.Run(player.Services.Storage.DownloadStorageObject(player.Name, "save", Path.Combine(mDir, "none")));
            Assert.Equal(RequestStatus.Error, none.Status);
        }

        [Fact]
        public void LargeEmptyAndSpacedFilesKeepTheirBytesAndNames()
        {
            var player = SignedIn("storage-rules");
            byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)i).ToArray();
            // Uploaded from position 100: only the 9900 bytes after it go up, in three chunks.
            Assert.Equal("big save", Upload(player, "big save", data, 100).Result);
            byte[] tail = data.Skip(100).ToArray();
            Assert.Equal(tail, Read(player, "big save"));
            // The name written with a space and with an underscore both read back the same object.
            Assert.Equal(tail, Read(player, "big_save"));
            Assert.Equal(RequestStatus.Success, Download(player, "big save").Status);
            // The downloaded file keeps the name as given, space included.
            Assert.Equal(tail, File.ReadAllBytes(Path.Combine(mDir, "big save")));

            // A zero-byte object uploads, reads back empty and downloads to an empty file.
            Assert.Equal(RequestStatus.Success, Upload(player, "empty", new byte[0]).Status);
            Assert.Empty(Read(player, "empty"));
            Assert.Equal(RequestStatus.Success, Download(player, "empty").Status);
            Assert.Empty(File.ReadAllBytes(Path.Combine(mDir, "empty")));
        }

        [Fact]
        public void MissingFileReadAndDownloadEndInError()
        {
            var player = SignedIn("storage-missing");
            var read = player.Run(player.Services.Storage.GetStorageObject(player.Name, "never written"));
            Assert.Equal(RequestStatus.Error, read.Status);
            // A failed read has no result, and the failed download leaves no file behind in the
            // folder.
            Assert.Null(read.Result);
            Assert.Equal(RequestStatus.Error, Download(player, "never written").Status);
            Assert.Empty(Directory.GetFiles(mDir));
        }

        [Fact]
        public void TimedOutDownloadIsCancelled()
        {
            var player = SignedIn("storage-timeout");
            // 16384 zero bytes, four times 4096.
            Upload(player, "slow", new byte[4 * 4096]);
            // Cast to the concrete task so its EpicState can be read and set directly, and Execute
            // starts it without going through Run.
            var task = (DownloadRemoteFileTask)player.Services.Storage.DownloadStorageObject(player.Name, "slow", mDir);
            task.Execute();
            // Waits until the task reaches PendingResult before its state is forced.
            Assert.True(player.Until(() => task.EpicState == EpicTask.eEpicState.PendingResult));
            // What EpicRunner does once TaskTimeout has passed, without waiting for it.
            task.EpicState = EpicTask.eEpicState.ResultTimeout;
            Assert.True(player.Until(task.IsComplete));
            // Extra idle pumping, so any late write would already have happened before the file
            // check.
            player.Until(() => false, 0.2);
            Assert.Equal(RequestStatus.Error, task.Status);
            // The forced timeout surfaces as an error with reason Timeout, and no file is left in
            // the folder.
            Assert.Equal(ErrorReason.Timeout, task.Error.Reason);
            Assert.False(File.Exists(Path.Combine(mDir, "slow")));
        }
    }
}
