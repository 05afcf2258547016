/*
 * Peer-to-peer messaging tests over the Epic transport. Pair brings two players, A and B, together
 * through a P2PMeeting, with A as host, and runs their scripts side by side with a shared Steps
 * counter. In most tests B subscribes to received messages and reaches step 1 before A opens the
 * connection and sends, so nothing arrives before a handler is in place. The tests cover sender
 * names, reassembly of messages split over several packets, sending from two threads, per-channel
 * ordering, connection state on disconnect, and keeping non-session messages out of the session's
 * message event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Epic.OnlineServices;
using Epic.OnlineServices.P2P;
using Host;
using Systems.Online.Epic.Authentication;
using Systems.Online.Epic.Network;
using Xunit;

namespace Systems.Online.Epic.Tests
{
    public class P2PTests
    {
        // A message that is not a session message.
        sealed class RawMessage : Message
        {
            public const MessageType Type = (MessageType)111;
            public override MessageType UniqueType => Type;
            /// <summary>
            /// Write and Read do nothing, so only the message type travels.
            /// </summary>
            public override void Write(BinaryStreamWriter writer) { }
            public override void Read(BinaryStreamReader reader) { }
        }

        // A and B meet in a lobby of their own, then each runs its script with the other's id.
        static void Pair(string prefix, Action<Player, NetworkPlayerID, Steps> a, Action<Player, NetworkPlayerID, Steps> b)
        {
            var meeting = new P2PMeeting(prefix);
            var steps = new Steps();
            // Each side creates its player, meets the other through the shared meeting to learn
            // its id, registers TextMessage, runs its script and shuts its services down. A passes
            // true as host and B passes false.
            Action<string, bool, Action<Player, NetworkPlayerID, Steps>> run = (name, host, script) =>
            {
                var player = new Player(name);
                NetworkPlayerID other = meeting.Meet(player, host);
                TextMessage.Register(player);
                script(player, other, steps);
                player.Services.Shutdown();
            };
            Player.RunAll(() => run(prefix + "-a", true, a), () => run(prefix + "-b", false, b));
        }

        /// <summary>
        /// Collects the text of each session message from this point on, plus the sender's display
        /// name when a list is given; the cast requires every session message reaching it to be a
        /// TextMessage.
        /// </summary>
        static List<string> Receive(Player player, List<string> senders = null)
        {
            var texts = new List<string>();
            player.Services.Networking.SessionManager.OnMessageReceived += (id, m) => { texts.Add(((TextMessage)m).Text); senders?.Add(id.GetDisplayName()); };
            return texts;
        }

        [Fact]
        public void MessageFromAReachesBWithTheSendersName()
        {
            Pair("p2p-msg", (a, b, steps) =>
            {
                ISessionConnectionManager session = a.Services.Networking.SessionManager;
                var opened = new List<NetworkPlayerID>();
                session.OnConnectionOpened += opened.Add;
                // Waits until B's receive handler is subscribed.
                steps.Wait(a, 1);
                session.OpenConnection(b);
                // The opened event is raised during OpenConnection itself, since it is checked
                // right after with no tick.
                Assert.Contains(b, opened);
                Assert.True(session.SendMessage(b, new TextMessage { Text = "hello" }));
                // Keeps A connected until B has checked what arrived.
                steps.Wait(a, 2);
            }, (b, a, steps) =>
            {
                var senders = new List<string>();
                var texts = Receive(b, senders);
                steps.Reach(1);
                Assert.True(b.Until(() => texts.Count > 0, 10));
                Assert.Equal(new[] { "hello" }, texts);
                // The sender is named after A's player.
                Assert.Equal(new[] { "p2p-msg-a" }, senders);
                steps.Reach(2);
            });
        }

        [Fact]
        public void MessagesLargerThanOnePacketArePutBackTogether()
        {
            // Each message is its text plus 8 bytes (type, string length, transport length): one
            // full packet, one byte over, two full packets and one byte over, several packets, and
            // more than the receiver's first buffer holds.
            var sent = new[] { 1162, 1163, 2333, 4000, 5000 }.Select(n => string.Concat(Enumerable.Range(0, n).Select(i => (char)('a' + i % 26)))).ToList();
            Pair("p2p-split", (a, b, steps) =>
            {
                steps.Wait(a, 1);
                a.Services.Networking.SessionManager.OpenConnection(b);
                foreach (string text in sent)
                    Assert.True(a.Services.Networking.SessionManager.SendMessage(b, new TextMessage { Text = text }));
                steps.Wait(a, 2);
            }, (b, a, steps) =>
            {
                var texts = Receive(b);
                steps.Reach(1);
                // Ticks B until all five messages are in; the list comparison then also requires
                // them in sending order.
                Assert.True(b.Until(() => texts.Count == sent.Count, 10));
                Assert.Equal(sent, texts);
                steps.Reach(2);
            });
        }

        [Fact]
        public void SmallAndLargeMessagesSentFromTwoThreadsArriveWhole()
        {
            // Each large message is 3000 characters, so it spans several packets.
            var large = new string('l', 3000);
            // The small sender thread counts here; B reads the count only after step 2, which A
            // reaches after joining that thread.
            int smallSent = 0;
            Pair("p2p-threads", (a, b, steps) =>
            {
                ISessionConnectionManager session = a.Services.Networking.SessionManager;
                steps.Wait(a, 1);
                session.OpenConnection(b);
                // Small messages go out from another thread the whole time the large ones are cut up.
                bool done = false;
                var sending = new ManualResetEventSlim();
                // Loops until done is set, counting each small message and signalling after each
                // send.
                var small = new Thread(() => { while (!Volatile.Read(ref done)) { session.SendMessage(b, new TextMessage { Text = "s" }); smallSent++; sending.Set(); } });
                small.Start();
                // Ensures at least one small message has gone out before the large ones start, so
                // the two senders overlap.
                sending.Wait();
                for (int i = 0; i < 1000; i++)
                    Assert.True(session.SendMessage(b, new TextMessage { Text = large }));
                Volatile.Write(ref done, true);
                // After the join no more small messages are sent, so smallSent is final before
                // step 2.
                small.Join();
                steps.Reach(2);
                steps.Wait(a, 3);
            }, (b, a, steps) =>
            {
                var texts = Receive(b);
                steps.Reach(1);
                steps.Wait(b, 2);
                // B ticks until every large and small message is in, then checks that each arrived
                // whole by counting exact texts.
                b.Until(() => texts.Count == 1000 + smallSent, 10);
                Assert.Equal(1000, texts.Count(t => t == large));
                Assert.Equal(smallSent, texts.Count(t => t == "s"));
                steps.Reach(3);
            });
        }

        [Fact]
        public void WaitingPacketsOutliveAFlushAndEachChannelIsPutBackTogetherApart()
        {
            // 2000 characters, so the game message spans more than one packet.
            var text = new string('g', 2000);
            Pair("p2p-channels", (a, b, steps) =>
            {
                steps.Wait(a, 1);
                a.Services.Networking.SessionManager.OpenConnection(b);
                a.Services.Networking.SessionManager.SendMessage(b, new TextMessage { Text = text });
                ((EpicTransportLayer)a.Services.Networking.TransportLayer).SendInLobbyData(new byte[] { 0 }, 1, b);
                // A ticks once after queuing both sends and before reaching step 2.
                a.Tick();
                steps.Reach(2);
                steps.Wait(a, 3);
            }, (b, a, steps) =>
            {
                var texts = Receive(b);
                var lobby = new List<byte[]>();
                ((EpicTransportLayer)b.Services.Networking.TransportLayer).LobbyDataReceived += (data, n, peer) => lobby.Add(data.Take(n).ToArray());
                steps.Reach(1);
                // Waits for A without ticking, so B handles none of A's packets yet.
                Assert.True(SpinWait.SpinUntil(() => steps.Reached(2), 10000));
                // A flush only sends: A's packets are still waiting after it.
                b.Services.Networking.TransportLayer.Flush();

                // Over the network each channel keeps only its own order: the lobby packet can come
                // before the game message's last piece. Both arrive again from A in that order.
                P2PInterface p2p = b.Services.Runner.Platform.GetP2PInterface();
                // B's own product user id, taken from its authentication service.
                ProductUserId self = ((AuthenticationService)b.Services.Authentication).productUserId;
                var packets = new List<(byte Channel, byte[] Data)>();
                // Pulls every waiting packet directly off the P2P interface, up to 2048 bytes
                // each, so the packets bypass B's transport layer.
                while (p2p.ReceivePacket(new ReceivePacketOptions { LocalUserId = self, MaxDataSizeBytes = 2048 }, out _, out _, out byte channel, out byte[] data) == Result.Success)
                    packets.Add((channel, data));
                Assert.NotEmpty(packets);
                var lobbyPacket = packets.Last();
                // The lobby byte was sent last, and it must also be the last packet taken here.
                Assert.Equal(1, lobbyPacket.Channel);
                // Moves the lobby packet to just before the game message's last piece. With [g1,
                // g2, L], inserting at index 1 gives [g1, L, g2, L], and removing the end leaves
                // [g1, L, g2].
                packets.Insert(packets.Count - 2, lobbyPacket);
                packets.RemoveAt(packets.Count - 1);
                // A's string id, used as the local user of the resent packets.
                a.GetStringIDs(out string sender);
                foreach (var (channel, data) in packets)
                    p2p.SendPacket(new SendPacketOptions { LocalUserId = ProductUserId.FromString(sender), RemoteUserId = self, SocketId = new SocketId { SocketName = EpicTransportLayer.EOSSocketName }, Channel = channel, Data = data, DataLength = (uint)data.Length });

                // B ticks until both the game message and the lobby byte are delivered.
                Assert.True(b.Until(() => texts.Count > 0 && lobby.Any(l => l.SequenceEqual(new byte[] { 0 })), 10));
                // The game message still comes back whole and only once.
                Assert.Equal(new[] { text }, texts);
                steps.Reach(3);
            });
        }

        [Fact]
        public void ConnectionChecksFollowTheConnectionsAndDisconnectClosesBothSides()
        {
            Pair("p2p-conn", (a, b, steps) =>
            {
                ISessionConnectionManager session = a.Services.Networking.SessionManager;
                ConnectionManagerBase conn = a.Services.Networking.ConnectionManager;
                // The connection check covers the local player together with B.
                var players = new List<NetworkPlayerID> { conn.LocalPlayerID, b };
                session.OpenConnection(b);
                steps.Wait(a, 1);
                // A opened its side before step 1, and B opens toward A before reaching it.
                Assert.True(a.Until(() => conn.IsConnectedToPlayers(players), 10));
                Assert.False(conn.IsDisconnectedFromAllPlayers(players));

                var closed = new List<NetworkPlayerID>();
                session.OnConnectionClosed += closed.Add;
                // Disconnecting raises OnConnectionClosed for B during the call itself.
                session.DisconnectFromPlayer(b);
                Assert.Contains(b, closed);
                Assert.False(session.IsConnected(b));
                // With B closed, A no longer counts as connected to both players.
                Assert.False(conn.IsConnectedToPlayers(players));
                // Matchmaking stays connected, so the session never counts as cut off from everyone.
                Assert.False(conn.IsDisconnectedFromAllPlayers(players));
                steps.Reach(2);
                steps.Wait(a, 3);
            }, (b, a, steps) =>
            {
                ConnectionManagerBase conn = b.Services.Networking.ConnectionManager;
                bool remoteClosed = false;
                // B listens for the platform's peer-closed notification on that socket name.
                var notify = new AddNotifyPeerConnectionClosedOptions { SocketId = new SocketId { SocketName = "EOSPIPE" } };
                b.Services.Runner.Platform.GetP2PInterface().AddNotifyPeerConnectionClosed(notify, null, i => remoteClosed = true);
                b.Services.Networking.SessionManager.OpenConnection(a);
                Assert.True(b.Until(() => conn.IsConnectedToPlayers(new List<NetworkPlayerID> { conn.LocalPlayerID, a }), 10));
                steps.Reach(1);
                steps.Wait(b, 2);
                // A's disconnect must close the connection on B's side as well.
                Assert.True(b.Until(() => remoteClosed, 10));
                steps.Reach(3);
            });
        }

        [Fact]
        public void MessageThatIsNotASessionMessageDoesNotReachOnMessageReceived()
        {
            Pair("p2p-raw", (a, b, steps) =>
            {
                // Both sides register the same factory, so A can write the raw type and B can read
                // it.
                a.Services.Networking.NetworkMessageFactory.Register(RawMessage.Type, () => new RawMessage());
                steps.Wait(a, 1);
                a.Services.Networking.SessionManager.OpenConnection(b);
                // The raw message is sent before the text message.
                Assert.True(a.Services.Networking.SessionManager.SendMessage(b, new RawMessage()));
                Assert.True(a.Services.Networking.SessionManager.SendMessage(b, new TextMessage { Text = "after" }));
                steps.Wait(a, 2);
            }, (b, a, steps) =>
            {
                b.Services.Networking.NetworkMessageFactory.Register(RawMessage.Type, () => new RawMessage());
                var arrived = new List<Message>();
                // The connection manager's event sees every message, the raw one included.
                b.Services.Networking.ConnectionManager.NetworkConnectionMessageReceive += (id, m) => arrived.Add(m);
                var received = new List<Message>();
                b.Services.Networking.SessionManager.OnMessageReceived += (id, m) => received.Add(m);
                steps.Reach(1);
                // Both messages reach the connection manager, with the raw one first.
                Assert.True(b.Until(() => arrived.Count == 2, 10));
                Assert.IsType<RawMessage>(arrived[0]);
                // The session event receives only the text message.
                Assert.IsType<TextMessage>(Assert.Single(received));
                steps.Reach(2);
            });
        }
    }
}
