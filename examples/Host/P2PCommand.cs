using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices.P2P;

namespace Host
{
    /// <summary>
    /// A session message of the host's own, sent to one peer.
    /// </summary>
    public sealed class P2PTextMessage : SessionMessageBase
    {
        public const MessageType Type = (MessageType)110;
        public string Text;
        public override MessageType UniqueType => Type;
        public override void Write(BinaryStreamWriter writer) { writer.WriteString(Text); }
        public override void Read(BinaryStreamReader reader) { Text = reader.ReadString(); }

        public static void Register(Player player)
        {
            player.Services.Networking.NetworkMessageFactory.Register(Type, () => new P2PTextMessage());
        }
    }

    /// <summary>
    /// Two player threads meet in one lobby: the host creates it, the guest lists and joins it.
    /// Meet returns the other player's id once both members and the other's name are known.
    /// </summary>
    public sealed class P2PMeeting
    {
        const int kBuild = 8;
        readonly string mPlaylist;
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
                player.Until(() => Volatile.Read(ref mLobbyId) != null, 10);
                var found = player.Run(player.Services.MatchMaking.ListLobbies(kBuild, mPlaylist, null, 0, 10)).Result.First(b => b.Id == mLobbyId);
                session = player.Run(player.Services.MatchMaking.JoinLobby(found)).Result;
                session.Join();
            }
            Func<NetworkPlayerID> other = () => session.Members.Select(m => m.MemberNetworkID).FirstOrDefault(id => !id.IsLocalPlayer());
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
            int step = 0;
            Action<int> reach = n => Volatile.Write(ref step, n);
            Action<Player, int> wait = (p, n) => { if (!p.Until(() => Volatile.Read(ref step) >= n, 10)) { throw new TimeoutException($"{p.Name} waited for step {n}"); } };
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
                P2PTextMessage.Register(a);
                ISessionConnectionManager session = a.Services.Networking.SessionManager;
                int opened = 0, closed = 0;
                session.OnConnectionOpened += id => opened++;
                session.OnConnectionClosed += id => closed++;
                var ping = new HostPlayerPing();
                a.Services.SetDebugPlayerPing(ping);
                Console.WriteLine($"{a.Name}: debug player ping reaches the connection manager: {a.Services.Networking.ConnectionManager.DebugPlayerPing == ping}");
                wait(a, 1);
                session.OpenConnection(b);
                Console.WriteLine($"{a.Name}: opened connection to {b.GetDisplayName()} (OnConnectionOpened x{opened}), sends: {session.SendMessage(b, new P2PTextMessage { Text = args[2] })}");
                Console.WriteLine($"{a.Name}: sends 3000 characters: {session.SendMessage(b, new P2PTextMessage { Text = new string('x', 3000) })}");
                a.Until(() => a.Services.Networking.ConnectionManager.GetNetworkViewForPlayerID(b) != null, 10);
                check(a, b);
                reach(2);
                wait(a, 3);
                session.DisconnectFromPlayer(b);
                Console.WriteLine($"{a.Name}: disconnected from {b.GetDisplayName()} (OnConnectionClosed x{closed})");
                check(a, b);
                reach(4);
                wait(a, 5);
                a.Services.Shutdown();
            }, () =>
            {
                var b = new Player(args[1]);
                NetworkPlayerID a = meeting.Meet(b, false);
                P2PTextMessage.Register(b);
                ISessionConnectionManager session = b.Services.Networking.SessionManager;
                var texts = new List<string>();
                session.OnMessageReceived += (id, m) =>
                {
                    string text = ((P2PTextMessage)m).Text;
                    texts.Add(text);
                    Console.WriteLine($"{b.Name}: message from {id.GetDisplayName()}: {(text.Length > 60 ? text.Length + " characters" : text)}");
                };
                bool remoteClosed = false;
                var notify = new AddNotifyPeerConnectionClosedOptions { SocketId = new SocketId { SocketName = "EOSPIPE" } };
                b.Services.Runner.Platform.GetP2PInterface().AddNotifyPeerConnectionClosed(notify, null, i => remoteClosed = true);
                session.OpenConnection(a);
                reach(1);
                b.Until(() => texts.Count == 2, 10);
                wait(b, 2);
                check(b, a);
                reach(3);
                wait(b, 4);
                b.Until(() => remoteClosed, 10);
                Console.WriteLine($"{b.Name}: the P2P connection was closed by the other side: {remoteClosed}");
                reach(5);
                b.Services.Shutdown();
            });
        }

        sealed class HostPlayerPing : IDebugPlayerPing { }
    }
}
