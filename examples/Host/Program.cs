using System;
using System.Linq;
using System.Reflection;
using Carbon.Core;
using Carbon.Online;

namespace Host
{
    /// <summary>
    /// The host's part: options from the command line ("--key=value"), then one command a job group,
    /// run by the method of the same name.
    /// </summary>
    public static partial class Program
    {
        public static int Main(string[] args)
        {
            foreach (string option in args.Where(a => a.StartsWith("--")))
            {
                string[] pair = option.Substring(2).Split('=', 2);
                GlobalOptions.Raw.Set(pair[0], pair.Length > 1 ? pair[1] : "true");
            }
            string[] words = args.Where(a => !a.StartsWith("--")).ToArray();
            MethodInfo command = words.Length == 0 ? null : typeof(Program).GetMethod(words[0], BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.IgnoreCase);
            if (command == null)
            {
                Console.WriteLine("usage: Host <command> args... [--option=value ...]; see README.md");
                return 1;
            }
            command.Invoke(null, new object[] { words.Skip(1).ToArray() });
            return 0;
        }

        /// <summary>
        /// signin NAME [--keep=SECONDS]: signs in, fetches the profile, and ticks on for a while
        /// when asked, so that a connect login that expires is seen to log in again.
        /// </summary>
        static void SignIn(string[] args)
        {
            Player.RunAll(() =>
            {
                var player = new Player(args[0]);
                Console.WriteLine($"provider: Ready={player.Services.Ready} Status={player.Services.Status}");
                if (player.SignIn(GlobalOptions.Raw.GetBool("online.eosCredentialsTypeDeveloper", true)).Status == RequestStatus.Success)
                {
                    var profile = player.Run(player.Services.Profiles.GetPlayerProfile());
                    Console.WriteLine($"profile: {profile.Status} display name={profile.Result.DisplayName}");
                    player.Until(() => false, int.Parse(GlobalOptions.Raw.GetValue("keep", "0")));
                }
                player.Services.Shutdown();
                Console.WriteLine($"shut down: Ready={player.Services.Ready}");
            });
        }
    }
}
