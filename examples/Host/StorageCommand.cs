/*
 * Runs the storage command for one signed-in player: it uploads a text object, reads it back,
 * downloads it to a folder and reads an object it never wrote, printing each status. It shuts the
 * player's services down at the end. args are NAME, FILE, TEXT and FOLDER, in that order.
 */
using System;
using System.IO;
using System.Text;
using Carbon.Online;

namespace Host
{
    public static partial class Program
    {
        /// <summary>
        /// storage NAME FILE TEXT FOLDER: uploads TEXT as FILE, reads it back, downloads it into
        /// FOLDER, and reads a file that was never written.
        /// </summary>
        static void Storage(string[] args)
        {
            Player.RunAll(() =>
            {
                var player = new Player(args[0]);
                // If sign-in fails, the lambda returns before any storage request and also skips
                // the Shutdown call at the end.
                if (player.SignIn().Status != RequestStatus.Success) { return; }
                var storage = player.Services.Storage;
                // The object key is args[1] under the player's name, and the stored data is TEXT
                // as UTF-8 bytes.
                var upload = player.Run(storage.UploadStorageObject(player.Name, args[1], new MemoryStream(Encoding.UTF8.GetBytes(args[2]))));
                Console.WriteLine($"upload: {upload.Status} result={upload.Result}");
                var read = player.Run(storage.GetStorageObject(player.Name, args[1]));
                // A null Result prints as empty. Otherwise its Data stream is read to the end as
                // text, and StreamReader decodes it as UTF-8 by default.
                Console.WriteLine($"read: {read.Status} data={(read.Result == null ? null : new StreamReader(read.Result.Data).ReadToEnd())}");
                var download = player.Run(storage.DownloadStorageObject(player.Name, args[1], args[3]));
                // The file is looked for at FOLDER joined with FILE; for example, FOLDER "out" and
                // FILE "a.txt" give out/a.txt. It prints "(none)" when no file is there.
                string path = Path.Combine(args[3], args[1]);
                Console.WriteLine($"download: {download.Status} {path}: {(File.Exists(path) ? File.ReadAllText(path) : "(none)")}");
                // Appending ".missing" names an object this command never uploads, so the printed
                // status and error show how an absent object is reported.
                var missing = player.Run(storage.GetStorageObject(player.Name, args[1] + ".missing"));
                Console.WriteLine($"read {args[1]}.missing: {missing.Status} {missing.Error?.Message}");
                player.Services.Shutdown();
            });
        }
    }
}
