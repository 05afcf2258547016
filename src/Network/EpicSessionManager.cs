/*
 * Adapts the Epic connection manager to the session connection interface. Initialize subscribes to
 * its open, disconnect and message events and Shutdown removes those handlers, so Initialize must
 * come first. Players whose connections this class starts are tracked in mSessionConnections,
 * which DisconnectFromAllPlayers walks. Sends and connection checks pass straight through to the
 * connection manager. P2PSendPacketCommand sends one prepared P2P packet to a peer named by its
 * product user ID string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Carbon.Core;
using Carbon.Core.Pipeline;
using Carbon.Network;
using Carbon.Online.Profile;
using Carbon.Online.Social;
using Carbon.Core.Collections;

using Epic.OnlineServices;
using Epic.OnlineServices.P2P;

namespace Systems.Online.Epic.Network
{
    public sealed class EpicSessionManager : ISessionConnectionManager
    {
        readonly EpicConnectionManager mConnectionManager;
        readonly Collection<NetworkPlayerID> mSessionConnections;

        public int HighestLatencyMS { get { return 0;} }

        /// <summary>
        /// Each event starts with an empty handler, so it can be raised without a null check.
        /// </summary>
        public event SessionConnectionHandler OnConnectionFailed = delegate { };
        public event SessionConnectionHandler OnConnectionOpened = delegate { };
        public event SessionConnectionHandler OnConnectionClosed = delegate { };
        public event SessionConnectionMessageHandler OnMessageReceived = delegate { };


        public EpicSessionManager(EpicConnectionManager connManager)
        {
            mConnectionManager = connManager;
            mSessionConnections = new Collection<NetworkPlayerID>();
        }

        /// <summary>
        /// The parameters are not used; only the event subscriptions happen here.
        /// </summary>
        public void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer)
        {
            mConnectionManager.NetworkConnectionOpen += OnChannelOpened;
            mConnectionManager.NetworkConnectionDisconnect += OnChannelClosed;
            mConnectionManager.NetworkConnectionMessageReceive += OnChannelMessage;
        }

        public void Update()
        {
        }

        public void Shutdown()
        {
            mConnectionManager.NetworkConnectionOpen -= OnChannelOpened;
            mConnectionManager.NetworkConnectionDisconnect -= OnChannelClosed;
            mConnectionManager.NetworkConnectionMessageReceive -= OnChannelMessage;
        }

        public void OpenConnection(NetworkPlayerID playerID)
        {
            // Only players whose connection is not yet open are recorded, and each at most once.
            if (!mConnectionManager.IsPlayerConnectionOpen(playerID) && !mSessionConnections.Contains(playerID))
                mSessionConnections.Add(playerID);

            // OnConnectionOpened is raised when the connection is already open or the open request
            // succeeds; a failed request raises nothing here.
            if (mConnectionManager.IsPlayerConnectionOpen(playerID) || mConnectionManager.OpenConnection(playerID))
                OnConnectionOpened(playerID);
        }

        public void DisconnectFromPlayer(NetworkPlayerID playerID)
        {
            if (mSessionConnections.Contains(playerID))
                mSessionConnections.Remove(playerID);

            mConnectionManager.RequestCloseConnection(playerID);
            // Closed is raised at once, right after the close request, whatever that request leads
            // to.
            OnConnectionClosed(playerID);
        }

        public void DisconnectFromAllPlayers()
        {
            // Requests closes but leaves the tracked list unchanged and raises no closed events
            // here.
            foreach (var conn in mSessionConnections)
                mConnectionManager.RequestCloseConnection(conn);
        }

        public bool IsConnected(NetworkPlayerID playerID)
        {
            return mConnectionManager.IsPlayerConnectionOpen(playerID);
        }

        public bool SendMessage(NetworkPlayerID playerID, Message message)
        {
            return mConnectionManager.SendMessage(playerID, message);
        }

        void OnChannelOpened(NetworkPlayerID playerID)
        {
            OnConnectionOpened(playerID);
        }

        void OnChannelClosed(NetworkPlayerID playerID)
        {
            OnConnectionClosed(playerID);
        }

        void OnChannelMessage(NetworkPlayerID playerID, Message message)
        {
            // Only session messages are passed on; null and other message types are dropped.
            if (message != null && message is SessionMessageBase)
            {
                OnMessageReceived(playerID, message);
            }
        }
    }

    internal class P2PSendPacketCommand
    {
        public SendPacketOptions mPacketOption { get; set; }
        public NetworkPlayerID mPeerId { get; set; }
        public void Execute(P2PInterface p2pInterface)
        {
            string idString;
            mPeerId.GetStringIDs(out idString);
            // The remote user is set on the stored options from the peer's string ID just before
            // sending.
            mPacketOption.RemoteUserId = ProductUserId.FromString(idString);

            Result result = p2pInterface.SendPacket(mPacketOption);
            if (result != Result.Success)
            {
                // Failed sends to the local player are not logged; other failures are logged as
                // warnings and are not retried.
                if (!mPeerId.IsLocalPlayer())
                {
                    Carbon.Core.Log.Warning(Debugging.Channel.Network, "P2PSendPacketCommand Execuate: SendPacket Failed, {0}", result);
                }
                return;
            }
        }
    }
}
