using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.MatchMaking;

namespace Host
{
    public static partial class Program
    {
        /// <summary>
        /// automatch NAME_A NAME_B [ranked|casual] [--mmr=1500]: both players automatch on the 1v1
        /// mode, B a few seconds after A, and end in the same game lobby.
        /// </summary>
        static void Automatch(string[] args)
        {
            MatchType type = args.Length > 2 && args[2] == "casual" ? MatchType.Casual : MatchType.Ranked;
            int mmr = int.Parse(GlobalOptions.Raw.GetValue("mmr", "1500"));
            var requests = new IRequest<ILobbySession>[2];
            Player.RunAll(() => requests[0] = RunAutomatch(new Player(args[0]), type, mmr, 0),
                () => requests[1] = RunAutomatch(new Player(args[1]), type, mmr, 3));
            Console.WriteLine($"same game lobby: {requests[0].Result?.Id != null && requests[0].Result?.Id == requests[1].Result?.Id}");
        }

        /// <summary>
        /// Signs in after the delay, automatches on the 1v1 mode with the MMR as its ranking stat,
        /// printing each state change and the game lobby that came back.
        /// </summary>
        public static IRequest<ILobbySession> RunAutomatch(Player player, MatchType type, int mmr, int delaySeconds)
        {
            Thread.Sleep(delaySeconds * 1000);
            player.SignIn();
            IMatchMakingClientService matchMaking = player.Services.MatchMaking;
            matchMaking.OnAutmatchStateMachineUpdated += (from, to) => Console.WriteLine($"{player.Name}: {from} -> {to}");
            var config = new HostBeacon { Name = player.Name, Playlist = "1v1", MatchType = type, SlotsMaximum = 2 };
            var request = matchMaking.Automatch(config, new[] { KeyValuePair.Create(HostData.Rating1v1, mmr) });
            request.Execute();
            player.Until(request.IsComplete, 120);
            ILobbySession lobby = request.Result;
            string members = lobby == null ? "" : string.Join(", ", lobby.Members.Select(m => $"{m.DisplayName}:{m.TeamID}"));
            Console.WriteLine($"{player.Name}: {request.Status} lobby={lobby?.Id} host={lobby?.IsHost} map={lobby?.SelectedMapID} playlist={lobby?.Playlist} teams=[{members}]");
            return request;
        }
    }
}
