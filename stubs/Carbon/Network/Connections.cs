// Stand-in for the Carbon engine's transport, connection and session layers: written from their callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Carbon.Core;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    public delegate void DataReceivedHandler(byte[] data, int numBytesReceived, NetworkPlayerID peer);
    public delegate void SessionConnectionHandler(NetworkPlayerID playerID);
    public delegate void SessionConnectionMessageHandler(NetworkPlayerID playerID, Message message);

    public enum ConnectionState
    {
        Removed,
        Open,
    }

    public enum TimeoutStatus
    {
        None,
        PendingMigration,
    }

    public struct ConnectionData
    {
        public NetworkPlayerID PlayerID;
        public ConnectionState ConnectionState;
    }

    public interface IDebugPlayerPing
    {
    }

    public interface INetworkService
    {
        ISessionConnectionManager SessionManager { get; }
        ConnectionManagerBase ConnectionManager { get; }
        TransportLayerBase TransportLayer { get; }
        NetworkMessageFactory NetworkMessageFactory { get; }
        void Update();
    }

    public interface ISessionConnectionManager
    {
        int HighestLatencyMS { get; }
        event SessionConnectionHandler OnConnectionFailed;
        event SessionConnectionHandler OnConnectionOpened;
        event SessionConnectionHandler OnConnectionClosed;
        event SessionConnectionMessageHandler OnMessageReceived;
        void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer);
        void Update();
        void Shutdown();
        void OpenConnection(NetworkPlayerID playerID);
        void DisconnectFromPlayer(NetworkPlayerID playerID);
        void DisconnectFromAllPlayers();
        bool IsConnected(NetworkPlayerID playerID);
        bool SendMessage(NetworkPlayerID playerID, Message message);
    }

    // Moves bytes between peers; the subclass hands what arrives to OnDataReceived.
    public abstract class TransportLayerBase
    {
        public event DataReceivedHandler DataReceived;

        public abstract void Initialize(IClock clock, NetworkMessageFactory messageFactory);
        public abstract void Update();
        public abstract void Flush();
        public abstract void Shutdown();
        public abstract bool SendNetworkData(byte[] data, int numBytesToSend, NetworkPlayerID peer);
        public abstract void CloseConnection(NetworkPlayerID playerID);

        protected void OnDataReceived(byte[] data, int numBytesReceived, NetworkPlayerID peer)
        {
            DataReceived?.Invoke(data, numBytesReceived, peer);
        }
    }

    // Tracks open connections and carries messages (type, then body) over the transport. Each manager
    // sends its view (the peers it has open) to those peers when it changes, and when a peer's view
    // first arrives.
    public abstract class ConnectionManagerBase
    {
        protected readonly object mLockObject = new object();
        protected IClock mClock;
        protected NetworkMessageFactory mMessageFactory;
        protected TransportLayerBase mTransportLayer;
        public IDebugPlayerPing DebugPlayerPing { get; private set; }

        readonly HashSet<NetworkPlayerID> mOpen = new HashSet<NetworkPlayerID>();
        readonly Dictionary<NetworkPlayerID, KeyValuePair<NetworkPlayerID, ConnectionState>[]> mViews = new Dictionary<NetworkPlayerID, KeyValuePair<NetworkPlayerID, ConnectionState>[]>();
        bool mViewChanged;

        public event Action<NetworkPlayerID> NetworkConnectionOpen;
        public event Action<NetworkPlayerID> NetworkConnectionDisconnect;
        public event Action<NetworkPlayerID, Message> NetworkConnectionMessageReceive;

        public abstract bool IsMatchMakingConnected { get; }
        public abstract bool IsNetworkingEnabled { get; }
        public TimeoutStatus TimeoutStatus { get; set; }
        public NetworkPlayerID LocalPlayerID => NetworkPlayerIDManager.Instance?.LocalPlayerID;

        public abstract bool IsConnectedToPlayers(List<NetworkPlayerID> connectedPlayers);
        public abstract bool IsDisconnectedFromAllPlayers(List<NetworkPlayerID> players);

        public virtual void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer)
        {
            mClock = clock;
            mMessageFactory = messageFactory;
            mTransportLayer = transportLayer;
            mTransportLayer.DataReceived += OnDataReceived;
        }

        public virtual void Update()
        {
            List<NetworkPlayerID> peers;
            lock (mLockObject)
            {
                if (!mViewChanged)
                    return;
                mViewChanged = false;
                peers = mOpen.ToList();
            }
            var view = new NetworkViewMessage(peers);
            foreach (NetworkPlayerID peer in peers)
                SendMessage(peer, view);
        }

        public virtual void Shutdown()
        {
            NetworkPlayerID[] peers;
            lock (mLockObject)
            {
                peers = mOpen.ToArray();
            }
            foreach (NetworkPlayerID peer in peers)
                RequestCloseConnection(peer);
            if (mTransportLayer != null)
                mTransportLayer.DataReceived -= OnDataReceived;
        }

        public void SetDebugPlayerPing(IDebugPlayerPing playerPing)
        {
            DebugPlayerPing = playerPing;
        }

        public bool IsPlayerConnectionOpen(NetworkPlayerID playerID)
        {
            lock (mLockObject)
            {
                return playerID != null && mOpen.Contains(playerID);
            }
        }

        public ConnectionData GetConnectionDataForPlayerID(NetworkPlayerID playerID)
        {
            return new ConnectionData { PlayerID = playerID, ConnectionState = IsPlayerConnectionOpen(playerID) ? ConnectionState.Open : ConnectionState.Removed };
        }

        // The connections this peer last reported, or null before it reported any.
        public KeyValuePair<NetworkPlayerID, ConnectionState>[] GetNetworkViewForPlayerID(NetworkPlayerID playerID)
        {
            lock (mLockObject)
            {
                KeyValuePair<NetworkPlayerID, ConnectionState>[] view;
                return playerID != null && mViews.TryGetValue(playerID, out view) ? view : null;
            }
        }

        public bool OpenConnection(NetworkPlayerID playerID)
        {
            if (!playerID.IsValid() || playerID.IsLocalPlayer())
                return false;
            lock (mLockObject)
            {
                if (!mOpen.Add(playerID))
                    return true;
                mViewChanged = true;
            }
            NetworkConnectionOpen?.Invoke(playerID);
            return true;
        }

        public void RequestCloseConnection(NetworkPlayerID playerID)
        {
            lock (mLockObject)
            {
                if (playerID == null || !mOpen.Remove(playerID))
                    return;
                mViews.Remove(playerID);
                mViewChanged = true;
            }
            mTransportLayer.CloseConnection(playerID);
            NetworkConnectionDisconnect?.Invoke(playerID);
        }

        public bool SendMessage(NetworkPlayerID playerID, Message message)
        {
            if (message == null || !IsPlayerConnectionOpen(playerID))
                return false;
            var stream = new MemoryStream();
            var writer = new BinaryStreamWriter(stream, false);
            writer.WriteUInt16((ushort)message.UniqueType);
            message.Write(writer);
            return mTransportLayer.SendNetworkData(stream.GetBuffer(), writer.DataLength, playerID);
        }

        void OnDataReceived(byte[] data, int numBytesReceived, NetworkPlayerID peer)
        {
            Message message;
            try
            {
                var reader = new BinaryStreamReader(new MemoryStream(data, 0, numBytesReceived, false), false);
                message = mMessageFactory.ConstructItem((MessageType)reader.ReadUInt16(), reader);
            }
            catch (Exception e)
            {
                Log.Warning(Log.Channel.Network, "Dropped a malformed message from {0}: {1}", peer, e.Message);
                return;
            }

            var view = message as NetworkViewMessage;
            if (view != null)
            {
                lock (mLockObject)
                {
                    if (!mViews.ContainsKey(peer))
                        mViewChanged = true;
                    mViews[peer] = view.Peers.Select(p => new KeyValuePair<NetworkPlayerID, ConnectionState>(p, ConnectionState.Open)).ToArray();
                }
            }
            else if (message != null)
                NetworkConnectionMessageReceive?.Invoke(peer, message);
        }
    }
}
