/*
 * Brings two player threads into one lobby through P2PMeeting, then drives a peer-to-peer session
 * between them. In Meet, the host publishes the lobby ID in a shared field that the guest polls,
 * and each side returns the remote member's ID once the lobby shows two members and a readable
 * name. In P2P, a Steps counter orders the run: B opens its side first, then A connects and sends
 * a short text and one of 3000 characters. Both print connection checks, A disconnects, and B
 * waits for the EOS close notification.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Carbon.Network;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices.P2P;

namespace Host
{
    /// <summary>
    /// Two player threads meet in one lobby: the host creates it, the guest lists and joins it.
    /// Meet returns the other player's id once both members and the other's name are known.
    /// </summary>
    public sealed class P2PMeeting
    {
        /// <summary>
        /// The host's beacon and the guest's ListLobbies use the same build and the meeting's
        /// playlist, so the guest's search matches the host's lobby.
        /// </summary>
        const int kBuild = 8;
        readonly string mPlaylist;
        /// <summary>
        /// The host thread writes this field and the guest reads it with Volatile, so the guest
        /// sees the ID once it is set.
        /// </summary>
        string mLobbyId;

        public P2PMeeting(string playlist) { mPlaylist = playlist; }

        public NetworkPlayerID Meet(Player player, bool host)
        {
            player.SignIn();
            player.Run(player.Services.Profiles.GetPlayerProfile());
            ILobbySession session;
            if (host)
            {
                var beacon = new HostBeacon { Name = player.Name + "'s lobby", HostPlayerName = player.Name, Build = kBuild, Playlist = mPlaylist, SlotsMaximum = 2 };
                session = player.Run(player.Services.MatchMakingHost.CreateLobby(beacon)).Result;
                session.Create(beacon.SlotsMaximum, false);
                Volatile.Write(ref mLobbyId, session.Id);
            }
            else
            {
                // The Until result is not checked; the search below goes ahead with whatever
                // mLobbyId holds at that point.
                player.Until(() => Volatile.Read(ref mLobbyId) != null, 10);
                var found = player.Run(player.Services.MatchMaking.ListLobbies(kBuild, mPlaylist, null, 0, 10)).Result.First(b => b.Id == mLobbyId);
                session = player.Run(player.Services.MatchMaking.JoinLobby(found)).Result;
                session.Join();
            }
            // other picks the first member that is not the local player, or null while only the
            // local member is listed.
            Func<NetworkPlayerID> other = () => session.Members.Select(m => m.MemberNetworkID).FirstOrDefault(id => !id.IsLocalPlayer());
            // The count shows that the other member has arrived, and the name check waits until
            // its display name no longer reads "<INVALID>". If 10 seconds pass first, this throws
            // instead of returning an unnamed ID.
            if (!player.Until(() => session.Members.Count() == 2 && other().GetDisplayName() != "<INVALID>", 10))
            {
                throw new TimeoutException($"{player.Name} did not meet the other player");
            }
            return other();
        }
    }

    public static partial class Program
    {
        /// <summary>
        /// p2p NAME_A NAME_B TEXT: both meet in a lobby; A opens a connection to B and sends TEXT, then
        /// a message larger than one packet; both check the connections, A disconnects from B.
        /// </summary>
        static void P2P(string[] args)
        {
            var meeting = new P2PMeeting("p2p-demo");
            var steps = new Steps();
            // check prints three connection queries, each given a list that holds the local ID and
            // the remote one.
            Action<Player, NetworkPlayerID> check = (p, other) =>
            {
                ConnectionManagerBase conn = p.Services.Networking.ConnectionManager;
                var players = new List<NetworkPlayerID> { conn.LocalPlayerID, other };
                Console.WriteLine($"{p.Name}: IsConnected={p.Services.Networking.SessionManager.IsConnected(other)} IsConnectedToPlayers={conn.IsConnectedToPlayers(players)} IsDisconnectedFromAllPlayers={conn.IsDisconnectedFromAllPlayers(players)}");
            };

            Player.RunAll(() =>
            {
                var a = new Player(args[0]);
                NetworkPlayerID b = meeting.Meet(a, true);
                TextMessage.Register(a);
                ISessionConnectionManager session = a.Services.Networking.SessionManager;
                // The handlers only count. The counts are printed after OpenConnection and
                // DisconnectFromPlayer return, so they show only the events that fired by then.
                int opened = 0, closed = 0;
                session.OnConnectionOpened += id => opened++;
                session.OnConnectionClosed += id => closed++;
                // The ping is compared by reference only, to show whether SetDebugPlayerPing hands
                // the same instance to the connection manager.
                var ping = new HostPlayerPing();
                a.Services.SetDebugPlayerPing(ping);
                Console.WriteLine($"{a.Name}: debug player ping reaches the connection manager: {a.Services.Networking.ConnectionManager.DebugPlayerPing == ping}");
                // B reaches step 1 only after opening its side of the connection.
                steps.Wait(a, 1);
                session.OpenConnection(b);
                Console.WriteLine($"{a.Name}: opened connection to {b.GetDisplayName()} (OnConnectionOpened x{opened}), sends: {session.SendMessage(b, new TextMessage { Text = args[2] })}");
                Console.WriteLine($"{a.Name}: sends 3000 characters: {session.SendMessage(b, new TextMessage { Text = new string('x', 3000) })}");
                // A waits for a network view for B to exist before it prints its checks.
                a.Until(() => a.Services.Networking.ConnectionManager.GetNetworkViewForPlayerID(b) != null, 10);
                check(a, b);
                steps.Reach(2);
                steps.Wait(a, 3);
                session.DisconnectFromPlayer(b);
                Console.WriteLine($"{a.Name}: disconnected from {b.GetDisplayName()} (OnConnectionClosed x{closed})");
                check(a, b);
                steps.Reach(4);
                steps.Wait(a, 5);
                a.Services.Shutdown();
            }, () =>
            {
                var b = new Player(args[1]);
                NetworkPlayerID a = meeting.Meet(b, false);
                TextMessage.Register(b);
                ISessionConnectionManager session = b.Services.Networking.SessionManager;
                var texts = new List<string>();
                session.OnMessageReceived += (id, m) =>
                {
                    string text = ((TextMessage)m).Text;
                    texts.Add(text);
                    Console.WriteLine($"{b.Name}: message from {id.GetDisplayName()}: {(text.Length > 60 ? text.Length + " characters" : text)}");
                };
                bool remoteClosed = false;
                // The close notification is registered directly on the Epic P2P interface for the
                // socket name given here. B therefore sees the remote close apart from the session
                // manager's events.
                var notify = new AddNotifyPeerConnectionClosedOptions { SocketId = new SocketId { SocketName = "EOSPIPE" } };
                b.Services.Runner.Platform.GetP2PInterface().AddNotifyPeerConnectionClosed(notify, null, i => remoteClosed = true);
                session.OpenConnection(a);
                steps.Reach(1);
                // B waits for both texts before it waits for step 2, so its checks print after
                // A's.
                b.Until(() => texts.Count == 2, 10);
                steps.Wait(b, 2);
                check(b, a);
                steps.Reach(3);
                steps.Wait(b, 4);
                b.Until(() => remoteClosed, 10);
                Console.WriteLine($"{b.Name}: the P2P connection was closed by the other side: {remoteClosed}");
                steps.Reach(5);
                b.Services.Shutdown();
            });
        }

        /// <summary>
        /// An empty implementation, used only as an object whose identity is compared.
        /// </summary>
        sealed class HostPlayerPing : IDebugPlayerPing { }
    }
}
