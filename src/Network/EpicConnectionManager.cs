/*
 * Reports connection status for peer-to-peer sessions on top of the shared connection manager
 * base. Matchmaking is treated as connected: Initialize sets the flag, and Update sets it again at
 * most once per second, using the clock the base holds. IsConnectedToPlayers requires a full mesh
 * among the listed players. IsDisconnectedFromAllPlayers falls back to the matchmaking flag once
 * every remote connection is removed.
 */
using Carbon.Core;
using Carbon.Network;
using System.Collections.Generic;

namespace Systems.Online.Epic.Network
{
    public sealed class EpicConnectionManager : ConnectionManagerBase
    {
        const long kUpdateIntervalTimeMS = 1000;
		
        bool mIsMatchMakingConnected = true;
        public override bool IsMatchMakingConnected { get { lock (mLockObject) { return mIsMatchMakingConnected; } } }
        public override bool IsNetworkingEnabled { get { return true; } }

        long mLastEpicTestTimeMS;

        public EpicConnectionManager()
        {}

        public override void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer)
        {
            base.Initialize(clock, messageFactory, transportLayer);

            mIsMatchMakingConnected = true;
            mLastEpicTestTimeMS = mClock.GetElapsedTimeSinceStart();
        }

        public override void Update()
        {
            base.Update();

            // Example: last refresh at 5000 ms and now 5999 gives no refresh; at 6000 the flag is
            // set and the timestamp moves to 6000.
            if (mClock.GetElapsedTimeSinceStart() - mLastEpicTestTimeMS >= kUpdateIntervalTimeMS)
            {
                mIsMatchMakingConnected = true;
                mLastEpicTestTimeMS = mClock.GetElapsedTimeSinceStart();
            }
        }

        public override bool IsConnectedToPlayers(List<NetworkPlayerID> connectedPlayers)
        {
            foreach(var player in connectedPlayers)
            {    
                if (player == LocalPlayerID) // Ignore local player.
                    continue;

                var conns = GetNetworkViewForPlayerID(player);
                // Each remote player must see every other listed player, so with 4 listed players
                // each remote view must hold exactly 3 entries; a missing view fails at once.
                if (conns == null || conns.Length != connectedPlayers.Count - 1)
                    return false;

                foreach(var neighbor in conns)
                {
                    if (!neighbor.Key.IsLocalPlayer() && !connectedPlayers.Contains(neighbor.Key))
                        return false;
                }
            }
            return true;
        }

        public override bool IsDisconnectedFromAllPlayers(List<NetworkPlayerID> players)
        {
            // While a host migration is pending this answers false, whatever the connection states
            // are.
            if (TimeoutStatus == TimeoutStatus.PendingMigration)
                return false;

            // If we have any live connected, we are not disconnected.
            foreach (var player in players)
            {
                var conn = GetConnectionDataForPlayerID(player);
                if (!player.IsLocalPlayer() && conn.ConnectionState != ConnectionState.Removed)
                    return false;
            }
            // The private flag is only ever set to true in this class, so reaching this line
            // yields false.
            return !IsMatchMakingConnected;
        }
    }
}
