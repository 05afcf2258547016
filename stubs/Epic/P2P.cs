// Stands in for the EOS C# SDK peer-to-peer interface (Epic.OnlineServices.P2P).
using System;
using System.Linq;

namespace Epic.OnlineServices.P2P
{
    /// <summary>
    /// This stub has only ReliableOrdered, and SendPacket never reads Reliability or
    /// AllowDelayedDelivery, so every packet is queued in the order it was sent. The EOS SDK also
    /// offers UnreliableUnordered and ReliableUnordered.
    /// </summary>
    public enum PacketReliability { ReliableOrdered }
    public class SocketId { public string SocketName; }
    public class PeerOptions { public ProductUserId LocalUserId, RemoteUserId; public SocketId SocketId; }

    public class SendPacketOptions : PeerOptions
    {
        public byte Channel;
        public byte[] Data;
        public uint DataLength;
        public bool AllowDelayedDelivery;
        public PacketReliability Reliability;
    }

    public class AcceptConnectionOptions : PeerOptions { }
    public class CloseConnectionOptions : PeerOptions { }
    public class OnIncomingConnectionRequestInfo : PeerOptions { }
    public class OnRemoteConnectionClosedInfo : PeerOptions { }
    public class GetNextReceivedPacketSizeOptions { public ProductUserId LocalUserId; }
    public class ReceivePacketOptions : GetNextReceivedPacketSizeOptions { public uint MaxDataSizeBytes; }
    public class AddNotifyPeerConnectionRequestOptions { public ProductUserId LocalUserId; public SocketId SocketId; }
    public class AddNotifyPeerConnectionClosedOptions : AddNotifyPeerConnectionRequestOptions { }
    public delegate void OnIncomingConnectionRequestCallback(OnIncomingConnectionRequestInfo data);
    public delegate void OnRemoteConnectionClosedCallback(OnRemoteConnectionClosedInfo data);

    public sealed class P2PInterface
    {
        readonly Notifier<PeerOptions> mRequests = new(), mClosed = new();
        static OnlineService S => OnlineService.Instance;

        internal P2PInterface() { }

        // Opens or closes the connection of two users on a socket (queueing the packet first, if any); when that changed it,
        // the remote is told, and in its notification it is the local user.
        static Result Link<T>(PeerOptions o, bool open, SendPacketOptions packet, Func<P2PInterface, Notifier<PeerOptions>> notifier) where T : PeerOptions, new()
        {
            string local = OnlineService.Id(o.LocalUserId), remote = OnlineService.Id(o.RemoteUserId), socket = o.SocketId?.SocketName;
            if (local == null || remote == null || local == remote || string.IsNullOrEmpty(socket)) { return Result.InvalidParameters; }
            var info = new T { LocalUserId = new ProductUserId(remote), RemoteUserId = new ProductUserId(local), SocketId = new SocketId { SocketName = socket } };
            lock (S.Lock)
            {
                if (packet != null)
                {
                    OnlineService.Of(S.Inbox, remote).Enqueue(new Packet { Sender = local, Socket = socket, Channel = packet.Channel, Data = packet.Data.Take((int)packet.DataLength).ToArray() });
                }
                var link = OnlineService.Link(local, remote, socket);
                if ((open ? S.Links.Add(link) : S.Links.Remove(link)) && notifier != null) { S.PostTo(remote, p => notifier(p.P2P).Raise(info)); }
            }
            return Result.Success;
        }

        ulong Add<T>(Notifier<PeerOptions> notifier, AddNotifyPeerConnectionRequestOptions o, Action<T> handler) where T : PeerOptions
        {
            string local = OnlineService.Id(o.LocalUserId), socket = o.SocketId?.SocketName;
            return notifier.Add(handler == null ? null : i => handler((T)i), i => (local ?? i.LocalUserId.ToString()) == i.LocalUserId.ToString() && (socket ?? i.SocketId.SocketName) == i.SocketId.SocketName);
        }

        // The first packet between two users on a socket opens their connection and raises the remote's connection request.
        public Result SendPacket(SendPacketOptions options)
        {
            if (options.Data == null || options.DataLength > options.Data.Length) { return Result.InvalidParameters; }
            // The packet goes into the remote's inbox at once, and the link counts as open before
            // the remote accepts, so the remote can receive it without calling AcceptConnection.
            // In the EOS SDK, data flows only after the remote accepts the connection request.
            return options.DataLength > 1170 ? Result.LimitExceeded : Link<OnIncomingConnectionRequestInfo>(options, true, options, p => p.mRequests);
        }

        public Result AcceptConnection(AcceptConnectionOptions options) => Link<PeerOptions>(options, true, null, null);

        // Closing an open connection raises the remote's connection-closed notification; closing a closed one does nothing.
        public Result CloseConnection(CloseConnectionOptions options) => Link<OnRemoteConnectionClosedInfo>(options, false, null, p => p.mClosed);

        Packet Next(string local, bool take)
        {
            lock (S.Lock) { return S.Inbox.TryGetValue(local ?? "", out var inbox) && inbox.Count > 0 ? (take ? inbox.Dequeue() : inbox.Peek()) : null; }
        }

        public Result GetNextReceivedPacketSize(GetNextReceivedPacketSizeOptions options, out uint outPacketSizeBytes)
        {
            Packet packet = Next(OnlineService.Id(options.LocalUserId), false);
            outPacketSizeBytes = (uint)(packet?.Data.Length ?? 0);
            return packet == null ? Result.NotFound : Result.Success;
        }

        // Packets come back in the order they were sent, with sender, socket and channel.
        public Result ReceivePacket(ReceivePacketOptions options, out ProductUserId outPeerId, out SocketId outSocketId, out byte outChannel, out byte[] outData)
        {
            string local = OnlineService.Id(options.LocalUserId);
            Packet next = Next(local, false), packet = next?.Data.Length <= options.MaxDataSizeBytes ? Next(local, true) : null;
            outPeerId = packet == null ? null : new ProductUserId(packet.Sender);
            outSocketId = packet == null ? null : new SocketId { SocketName = packet.Socket };
            outChannel = packet?.Channel ?? 0;
            outData = packet?.Data;
            return packet != null ? Result.Success : next != null ? Result.LimitExceeded : Result.NotFound;
        }

        public ulong AddNotifyPeerConnectionRequest(AddNotifyPeerConnectionRequestOptions options, object clientData, OnIncomingConnectionRequestCallback connectionRequestHandler)
            => Add<OnIncomingConnectionRequestInfo>(mRequests, options, connectionRequestHandler == null ? null : connectionRequestHandler.Invoke);

        public ulong AddNotifyPeerConnectionClosed(AddNotifyPeerConnectionClosedOptions options, object clientData, OnRemoteConnectionClosedCallback connectionClosedHandler)
            => Add<OnRemoteConnectionClosedInfo>(mClosed, options, connectionClosedHandler == null ? null : connectionClosedHandler.Invoke);

        public void RemoveNotifyPeerConnectionRequest(ulong notificationId) { mRequests.Remove(notificationId); }
        public void RemoveNotifyPeerConnectionClosed(ulong notificationId) { mClosed.Remove(notificationId); }
    }
}
