/*
 * Tracks network player identities for Epic: which ID is local, which player is being observed,
 * and per-player data keyed by product user ID string. The local ID is set when authentication
 * first finishes, after which the handler unsubscribes itself. Each PlayerData holds a display
 * name and a growable byte buffer that packet bytes are appended to, plus a separate PlayerData
 * for the lobby channel. Remote display names come from that dictionary; the local one comes from
 * the profile service.
 */
using Carbon.Network;
using System.Collections.Generic;

using Systems.Online.Epic.Authentication;
using Systems.Online.Epic.Profile;

namespace Systems.Online.Epic.Network
{
    sealed class EpicPlayerIDManager : NetworkPlayerIDManager
    {
        /// <summary>
        /// First size of each player's packet buffer; it grows when a message needs more.
        /// </summary>
        const short PlayerPacketBufferSize = 4096;

        private EpicProfileService mEpicProfileService;

        NetworkPlayerID mLocalPlayerID;
        NetworkPlayerID mObservingPlayerID;

        public class PlayerData
        {
            public string DisplayName;
            public byte[] Buffer;
            /// <summary>
            /// Count of bytes written into Buffer so far; Buffer.Length can be larger.
            /// </summary>
            public ushort totalLength;
            // Puts the lobby channel's packets back together apart from the game channel's.
            public PlayerData LobbyChannel;

            /// <summary>
            /// Appends length bytes at the current end; the buffer is made on first use, grows when
            /// the bytes don't fit, and Clear only resets the length, so the buffer is reused.
            /// </summary>
            public void StreamIntoPlayerBuffer(byte[] data, ushort length)
            {
                if (Buffer == null)
                {
                    Buffer = new byte[PlayerPacketBufferSize];
                    totalLength = 0;
                }
                // Example: a 4096-byte Buffer holding 4000 bytes gets 200 more; 4200 > 4096, so
                // the array grows to exactly 4200, the bytes land at offset 4000 and totalLength
                // becomes 4200.
                if (totalLength + length > Buffer.Length)
                {
                    System.Array.Resize(ref Buffer, totalLength + length);
                }

                System.Array.Copy(data, 0, Buffer, totalLength, length);
                totalLength += length;
            }

            public void Clear()
            {
                totalLength = 0;
            }
        }

        public override NetworkPlayerID LocalPlayerID { get { return mLocalPlayerID; } }
        public override NetworkPlayerID ObservingPlayerID { get { return mObservingPlayerID; } set { mObservingPlayerID = value; } }

        /// <summary>
        /// Keyed by product user ID string; within this class only NewPlayer, FindPlayer,
        /// RemovePlayer and ClearMemberDisplayNames change it.
        /// </summary>
        Dictionary<string, PlayerData> mPlayerDatas;
        public EpicPlayerIDManager(AuthenticationService authenticationService, EpicProfileService epicProfileService)
        {
            authenticationService.mOnAuthenticationTaskFinish += OnAuthenticationTaskFinish;
            mEpicProfileService = epicProfileService;
            mPlayerDatas = new Dictionary<string, PlayerData>();
        }

        public override NetworkPlayerID GetPlayerID(ulong id)
        {
            return new NetworkPlayerID(id);
        }

        public override string GetDisplayName(NetworkPlayerID playerID)
        {
            if (playerID == NetworkPlayerID.kInvalidID)
                return "<INVALID>";

            if (IsLocalPlayer(playerID))
            {
                // Without a loaded profile, the name is the upper and lower ID halves written as
                // decimal numbers back to back.
                if (mEpicProfileService.LocalProfile != null)
                    return mEpicProfileService.LocalProfile.DisplayName;
                else
                    return playerID.IDUp.ToString() + playerID.IDLow.ToString();
            }
            else
                return GetMemberDisplayName(playerID);
        }

        public override bool IsLocalPlayer(NetworkPlayerID playerID)
        {
            // While an observed player is set, only that ID counts as local, and the real local ID
            // then does not.
            if (ObservingPlayerID != NetworkPlayerID.kInvalidID)
                return playerID == ObservingPlayerID;
            return playerID == mLocalPlayerID;
        }

        public void OnAuthenticationTaskFinish(AuthenticationService authenticationService)
        {
            string idString;
            // The product user ID string becomes the local ID; because the handler unsubscribes
            // afterwards, later authentication finishes do not change it.
            authenticationService.productUserId.ToString(out idString);
            mLocalPlayerID = new NetworkPlayerID(idString);

            authenticationService.mOnAuthenticationTaskFinish -= OnAuthenticationTaskFinish;
        }

        string GetMemberDisplayName(NetworkPlayerID member)
        {
            string idStr = null;
            // Unregistered players, and IDs with no string form, get the same "<INVALID>" name as
            // the invalid ID.
            member.GetStringIDs(out idStr);
            if (idStr != null)
            {
                PlayerData playerData;
                if (mPlayerDatas.TryGetValue(idStr, out playerData) == true)
                    return playerData.DisplayName;
            }

            return "<INVALID>";
        }

        public void NewPlayer(string productId, string displayName)
        {
            PlayerData player;
            if (mPlayerDatas.TryGetValue(productId, out player) == false)
            {
                player = new PlayerData();
                player.DisplayName = displayName;
                mPlayerDatas.Add(productId, player);
            }

            // For both new and existing entries the buffered length is reset, so old packet bytes
            // are dropped while the array is kept; the lobby channel entry is not touched.
            player.Clear();

            if (player.DisplayName.Equals(displayName) == false)
                player.DisplayName = displayName;
        }

        public void RemovePlayer(string productId)
        {
            mPlayerDatas.Remove(productId);
        }

        public PlayerData FindPlayer(string productId)
        {
            PlayerData player;
            // A miss registers an entry with an empty name but returns null, so the first call for
            // an unknown ID yields null and later calls return that entry.
            if (mPlayerDatas.ContainsKey(productId))
            {
                mPlayerDatas.TryGetValue(productId, out player);
                return player;
            }

            player = new PlayerData();
            player.DisplayName = string.Empty;
            mPlayerDatas.Add(productId, player);

            return null;
        }

        public void ClearMemberDisplayNames()
        {
            // Drops every entry, packet buffers included, not only the names.
            mPlayerDatas.Clear();
        }
    }
}
