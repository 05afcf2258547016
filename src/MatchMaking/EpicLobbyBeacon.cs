/*
 * Mirrors one EOS lobby through the ILobbyBeacon interface. On the host, the setters for
 * JoinState, Playlist, SelectedMapID and AutomatchState write a "__sys__"-prefixed lobby
 * attribute. InitializeFromBeacon copies a template beacon and then calls UpdateLobbyAttributes,
 * which queues only the values that differ from the server and sends them in one UpdateLobby
 * request. On other members, UpdateLocalLobbyData and UpdateLocalLobbyAttributes read the server's
 * attributes back. ReadMetaData sends system keys to properties and puts every other key into
 * mMetaData. mLockObject guards mMetaData and the pending attribute list.
 */
using System;
using System.Collections.Generic;
using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;

namespace Systems.Online.Epic.MatchMaking
{
    internal class EpicLobbyBeacon : ILobbyBeacon
    {
        public EpicOnlineMatchMakingHelper MatchMakingHelper { get; private set; }

        public global::Epic.OnlineServices.Lobby.LobbyDetails LobbyDetailsHandle { get; private set; }
        public string LobbyId { get; private set; }

        /// <summary>
        /// Builds the Id by converting the EOS lobby id string to a NetworkPlayerID through the
        /// helper and formatting its ID field.
        /// </summary>
        public string Id => MatchMakingHelper.GetNetworkPlayerIDFromString(LobbyId).ID.ToString();

        public string Name { get; private set; }
        public int Build { get; private set; }
        LobbyJoinableState mJoinState;
        public LobbyJoinableState JoinState
        {
            get { return mJoinState; }
            set
            {
                // The change check means assigning the current value sends nothing to the server
                // and does not re-run the permission switch.
                if (mJoinState != value)
                {
                    UpdateSingleLobbyAttribute(kLobbyState, ((int)value).ToString());
                    mJoinState = value;
                    // Must follow the field assignment, because SwitchLobbyPermissionLevel
                    // switches on JoinState and would otherwise act on the old state.
                    SwitchLobbyPermissionLevel();
                }
            }
        }

        string mPlaylist;
        public string Playlist
        {
            get { return mPlaylist; }
            set
            {
                if (mPlaylist != value)
                {
                    UpdateSingleLobbyAttribute(kLobbyPlaylist, value);
                    mPlaylist = value;
                }
            }
        }

        public int SlotsActive { get; protected set; }

        int mSlotsMaximum;
        public int SlotsMaximum
        {
            get { return mSlotsMaximum; }
            set
            {
                if (mSlotsMaximum != value)
                {
                    // Only the host checks the server's MaxMembers, and it sends a new maximum
                    // only when the value differs from the server's. Other members just store the
                    // value.
                    if (this.IsHost)
                    {
                        global::Epic.OnlineServices.Lobby.LobbyDetailsInfo info = null;
                        if (!MatchMakingHelper.GetLobbyDetailsInfo(this.LobbyId, out info))
                        {
                            return;
                        }

                        if (info != null && value != info.MaxMembers)
                        {
                            MatchMakingHelper.SetLobbyMaxMembers(this.LobbyId, (uint)value);
                        }
                    }
                    mSlotsMaximum = value;
                }
            }
        }

        public string RankingStat { get; private set; }

        /// <summary>
        /// Free-form lobby key/values. The host fills it from SetMetaData or a template beacon.
        /// Other members rebuild it from the server attributes that ReadMetaData does not claim.
        /// </summary>
        protected Dictionary<string, string> mMetaData;
        public IEnumerable<KeyValuePair<string, string>> KeyValues
        {
            get
            {
                // Returns a copy built under the lock, so callers can enumerate it without holding
                // the lock while other threads replace entries.
                Dictionary<string, string> clone = new Dictionary<string, string>(mMetaData.Count);
                lock (mLockObject)
                {
                    foreach (KeyValuePair<string, string> kv in mMetaData)
                    {
                        clone.Add(kv.Key, kv.Value);
                    }
                }
                return clone;
            }
        }

        Suid mSelectedMapID = Suid.Empty;
        public Suid SelectedMapID
        {
            get { return mSelectedMapID; }
            set
            {
                if (mSelectedMapID != value)
                {
                    UpdateSingleLobbyAttribute(kLobbyMapID, value.ToString());
                    mSelectedMapID = value;
                }
            }
        }

        AutomatchState mAutomatchState = AutomatchState.NotConfigured;
        public AutomatchState AutomatchState
        {
            get { return mAutomatchState; }
            set
            {
                if (mAutomatchState != value)
                {
                    UpdateSingleLobbyAttribute(kAutomatchStateKey, ((int)value).ToString());
                    mAutomatchState = value;
                }
            }
        }

        public NetworkPlayerID HostPlayerID { get; private set; }
        private string StrHostPlayerID => MatchMakingHelper.GetStringFromNetworkPlayerId(this.HostPlayerID);

        public string HostPlayerName { get; private set; }

        /// <summary>
        /// Compares the string forms of the host and local ids. Every host-only branch depends on
        /// HostPlayerID, which is filled in by InitializeFromBeacon or UpdateLocalLobbyAttributes.
        /// </summary>
        public bool IsHost => StrHostPlayerID == StrLocalPlayerID;

        private string StrLocalPlayerID => MatchMakingHelper.GetStringFromProductUserId(MatchMakingHelper.LocalUserId);

        private const int kInvalidBuildID = 0;

        // used for lobby attribute data
        List<KeyValuePair<string, string>> mPendingLobbyAttributes;
        /// <summary>
        /// Keys with this prefix are the system keys that ReadMetaData turns into properties. For
        /// example, kLobbyName is "__sys__name".
        /// </summary>
        protected const string kSystemKVPrefix = "__sys__";
        public const string kLobbyName = kSystemKVPrefix + "name";
        public const string kLobbyBuild = kSystemKVPrefix + "build";
        public const string kLobbyPlaylist = kSystemKVPrefix + "playlist";
        public const string kLobbyState = kSystemKVPrefix + "state";
        public const string kLobbyMapID = kSystemKVPrefix + "mapid";
        public const string kAutomatchStateKey = kSystemKVPrefix + "automatchstate";
        public const string kMatchTypeKey = kSystemKVPrefix + "matchtype";

        public const string kHostNameKey = kSystemKVPrefix + "hostname";
        public const string kLobbyJoinable = kSystemKVPrefix + "joinable";

        public MatchType MatchType { get; private set; }
        readonly object mLockObject = new object();

        public EpicLobbyBeacon(EpicOnlineMatchMakingHelper matchmakingHelper, string lobbyId)
        {
            MatchMakingHelper = matchmakingHelper;
            LobbyId = lobbyId;

            global::Epic.OnlineServices.Lobby.LobbyDetails lobbyHandleDetail = null;
            // The helper's return value is ignored, so LobbyDetailsHandle is whatever the out
            // parameter holds after the call.
            MatchMakingHelper.GetLobbyDetails(LobbyId, out lobbyHandleDetail);
            LobbyDetailsHandle = lobbyHandleDetail;

            mPendingLobbyAttributes = new List<KeyValuePair<string, string>>();
            mMetaData = new Dictionary<string, string>();
            Build = kInvalidBuildID;
            // Goes through the JoinState setter, so it runs the same change check and host-only
            // write path as any later assignment.
            JoinState = LobbyJoinableState.NotJoinable;
            SlotsMaximum = 0;
            SlotsActive = 0;
            HostPlayerName = string.Empty;
        }

        /// <summary>
        /// Resolves the host from the lobby owner before copying any field, so that IsHost is
        /// already correct when the setters below decide whether to write attributes.
        /// </summary>
        public void InitializeFromBeacon(ILobbyBeacon beacon)
        {
            if (!this.HostPlayerID.IsValid())
            {
                LobbyDetailsInfo info = null;
                if (!MatchMakingHelper.GetLobbyDetailsInfo(this.LobbyId, out info))
                {
                    // If the details lookup fails here, nothing from the template beacon is
                    // copied.
                    return;
                }

                if (info != null)
                {
                    this.HostPlayerID = MatchMakingHelper.GetNetworkPlayerIDFromProductUserId(info.LobbyOwnerUserId);
                }
            }

            // An empty template name leaves the current Name as it is.
            if (!string.IsNullOrEmpty(beacon.Name))
            {
                this.Name = beacon.Name;
            }

            // Build and MatchType are plain properties with no attribute write. They reach the
            // server only through UpdateLobbyAttributes at the end.
            this.Build = beacon.Build;
            this.JoinState = beacon.JoinState;
            this.Playlist = beacon.Playlist;
            this.MatchType = beacon.MatchType;

            if (beacon.KeyValues != null)
            {
                lock (mLockObject)
                {
                    // Metadata is replaced, not merged, but only when the template supplies a
                    // KeyValues collection.
                    mMetaData.Clear();
                    foreach (KeyValuePair<string, string> kv in beacon.KeyValues)
                    {
                        mMetaData[kv.Key] = kv.Value;
                    }
                }
            }
            // An empty map id in the template keeps the current selection rather than clearing it.
            if (beacon.SelectedMapID != Suid.Empty)
            {
                this.SelectedMapID = beacon.SelectedMapID;
            }

            this.AutomatchState = beacon.AutomatchState;

            // Uses the SlotsMaximum setter, so the host may send a new maximum member count right
            // away.
            this.SlotsMaximum = beacon.SlotsMaximum;
            this.HostPlayerName = beacon.HostPlayerName;

            UpdateLobbyAttributes();
        }

        /// <summary>
        /// Drops the write when this client is not the host, or when the key or the value is empty.
        /// Assigning Playlist = "" therefore changes the local field but leaves the server value as
        /// it was.
        /// </summary>
        void UpdateSingleLobbyAttribute(string dataKey, string dataValue)
        {
            if (!this.IsHost)
            {
                return;
            }

            if (!string.IsNullOrEmpty(dataKey))
            {
                if (!string.IsNullOrEmpty(dataValue))
                {
                    MatchMakingHelper.SetLobbyAttribute(this.LobbyId, dataKey, dataValue);
                }
            }
        }

        /// <summary>
        /// Maps the join state to a permission level and a joinable flag. Private gives Inviteonly
        /// with the flag true. NotJoinable gives Inviteonly with the flag false. Joinable, and any
        /// state not listed, gives Publicadvertised with the flag true.
        /// </summary>
        void SwitchLobbyPermissionLevel()
        {
            if (!this.IsHost)
            {
                return;
            }

            bool joinable = true;
            LobbyPermissionLevel permissionLevelToSwitchTo = LobbyPermissionLevel.Publicadvertised;
            switch (JoinState)
            {
                case LobbyJoinableState.Private:
                    permissionLevelToSwitchTo = LobbyPermissionLevel.Inviteonly;
                    break;
                case LobbyJoinableState.NotJoinable:
                    joinable = false;
                    permissionLevelToSwitchTo = LobbyPermissionLevel.Inviteonly;
                    break;
                case LobbyJoinableState.Joinable:
                    permissionLevelToSwitchTo = LobbyPermissionLevel.Publicadvertised;
                    break;
            }

            // The flag is written as bool.ToString(), "True" or "False". That matches the text
            // filter in ListLobbies and the bool.TryParse in CheckLobbyJoinable.
            MatchMakingHelper.SetLobbyAttribute(this.LobbyId, kLobbyJoinable, joinable.ToString());
            MatchMakingHelper.SetLobbyPermissionLevel(this.LobbyId, permissionLevelToSwitchTo);
        }

        public void UpdateLobbyAttributes()
        {
            if (!this.IsHost)
            {
                return;
            }

            // Rebuilds the pending list each call, so attributes left over from an earlier pass
            // are never sent twice.
            mPendingLobbyAttributes.Clear();

            CollectionLobbyAttributesWaitToUpdate(kLobbyName, Name);
            CollectionLobbyAttributesWaitToUpdate(kLobbyBuild, Build.ToString());
            CollectionLobbyAttributesWaitToUpdate(kLobbyState, ((int)JoinState).ToString());
            CollectionLobbyAttributesWaitToUpdate(kLobbyPlaylist, Playlist);
            CollectionLobbyAttributesWaitToUpdate(kAutomatchStateKey, ((int)AutomatchState).ToString());
            CollectionLobbyAttributesWaitToUpdate(kMatchTypeKey, ((int)MatchType).ToString());

            CollectionLobbyAttributesWaitToUpdate(kHostNameKey, HostPlayerName);

            // An empty map id is not queued, so the server keeps any map attribute it already has.
            if (SelectedMapID != Suid.Empty)
            {
                CollectionLobbyAttributesWaitToUpdate(kLobbyMapID, SelectedMapID.ToString());
            }

            // Metadata is queued after the system keys. CollectionLobbyAttributesWaitToUpdate
            // takes the same lock again, which Monitor allows on the same thread.
            lock (mLockObject)
            {
                foreach (KeyValuePair<string, string> kv in mMetaData)
                {
                    CollectionLobbyAttributesWaitToUpdate(kv.Key, kv.Value);
                }
            }

            if (mPendingLobbyAttributes.Count > 0)
            {
                UpdateCollectedLobbyAttributes(LobbyId); // 当将要更新的属性数量大于0，将当前属性一次性更新
            }

            // The constructor's SlotsMaximum of 0 skips this step, so no maximum is sent until a
            // real value is set.
            if (SlotsMaximum > 0)
            {
                global::Epic.OnlineServices.Lobby.LobbyDetailsInfo info = null;
                if (!MatchMakingHelper.GetLobbyDetailsInfo(this.LobbyId, out info))
                {
                    return;
                }

                if (info != null && SlotsMaximum != info.MaxMembers)
                {
                    MatchMakingHelper.SetLobbyMaxMembers(this.LobbyId, (uint)SlotsMaximum);
                }
            }
        }

        // Used for getting lobby attributes value from EOS Server
        public void UpdateLocalLobbyData()
        {
            global::Epic.OnlineServices.Lobby.LobbyDetails lobbyDetailHandle = null;
            global::Epic.OnlineServices.Lobby.LobbyDetailsInfo lobbyDetailInfo = null;
            // Both the handle and the info are needed. On failure, any handle that was obtained is
            // released so that it is not leaked.
            if (!MatchMakingHelper.GetLobbyDetails(LobbyId, out lobbyDetailHandle)
                || !MatchMakingHelper.GetLobbyDetailsInfo(LobbyId, out lobbyDetailInfo))
            {
                MatchMakingHelper.ReleaseLobbyDetails(lobbyDetailHandle);
                return;
            }

            UpdateLocalLobbyAttributes(lobbyDetailHandle, lobbyDetailInfo);
        }

        // Used for getting lobby attributes value from EOS Server
        public void UpdateLocalLobbyAttributes(LobbyDetails lobbyDetails, LobbyDetailsInfo lobbyDetailsInfo)
        {
            MatchMakingHelper.ReleaseLobbyDetails(this.LobbyDetailsHandle);
            this.LobbyDetailsHandle = lobbyDetails;

            // Occupied slots are the maximum minus the free slots. For example, MaxMembers 8 with
            // 3 AvailableSlots gives SlotsActive 5.
            SlotsActive = (int)(lobbyDetailsInfo.MaxMembers - lobbyDetailsInfo.AvailableSlots);

            // A lobby with no owner stops after the slot count, so host, maximum and attributes
            // keep their old values.
            if (lobbyDetailsInfo.LobbyOwnerUserId == null)
            {
                return;
            }

            NetworkPlayerID hostID = MatchMakingHelper.GetNetworkPlayerIDFromProductUserId(lobbyDetailsInfo.LobbyOwnerUserId);
            if (this.HostPlayerID != hostID)
            {
                this.HostPlayerID = hostID;
            }

            // The host keeps its own values as the source of truth. Only other members copy the
            // maximum and the attributes from the server.
            if (this.IsHost)
            {
                return;
            }

            SlotsMaximum = (int)lobbyDetailsInfo.MaxMembers;
            // Metadata is cleared under the lock, then filled with every attribute that is not a
            // system key.
            lock (mLockObject)
            {
                mMetaData.Clear();
                string attributeKey = null;
                string attributeValue = null;
                uint attributeCount = MatchMakingHelper.GetLobbyAttributeCount(lobbyDetails, this.LobbyId);
                for (uint iAttribute = 0; iAttribute < attributeCount; iAttribute++)
                {
                    global::Epic.OnlineServices.Lobby.Attribute lobbyAttribute = new global::Epic.OnlineServices.Lobby.Attribute();
                    if (MatchMakingHelper.GetLobbyAttributeByIndex(lobbyDetails, this.LobbyId, iAttribute, out lobbyAttribute))
                    {
                        attributeKey = lobbyAttribute.Data.Key.ToLower(); // All attributeKeys should be lower-case so SearchParameters can match up
                        attributeValue = lobbyAttribute.Data.Value.AsUtf8;

                        // On a non-host, the setters that ReadMetaData calls reach
                        // UpdateSingleLobbyAttribute, which returns at once. The server values are
                        // therefore stored only locally.
                        if (!ReadMetaData(attributeKey, attributeValue))
                        {
                            mMetaData[attributeKey] = attributeValue;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns true for every system key, even when parsing fails, so a bad system value is
        /// dropped instead of landing in mMetaData. For example, "__sys__build" with the value
        /// "abc" leaves Build unchanged and still returns true. kLobbyJoinable is consumed without
        /// being stored, and CheckLobbyJoinable reads it from the server instead.
        /// </summary>
        bool ReadMetaData(string key, string value)
        {
            switch (key)
            {
                case kLobbyName:
                    Name = value;
                    return true;
                case kLobbyBuild:
                    int buildValue;
                    if (int.TryParse(value, out buildValue))
                    {
                        Build = buildValue;
                    }

                    return true;
                case kLobbyPlaylist:
                    Playlist = value;
                    return true;
                case kLobbyState:
                    int state;
                    if (int.TryParse(value, out state))
                    {
                        JoinState = (LobbyJoinableState)state;
                    }

                    return true;
                case kLobbyMapID:
                    SelectedMapID = Suid.Parse(value);
                    return true;
                case kAutomatchStateKey:
                    int automatchStateValue;
                    if (int.TryParse(value, out automatchStateValue))
                    {
                        this.AutomatchState = (AutomatchState)automatchStateValue;
                    }

                    return true;
                case kMatchTypeKey:
                    int matchTypeValue;
                    if (int.TryParse(value, out matchTypeValue))
                    {
                        this.MatchType = (MatchType)matchTypeValue;
                    }

                    return true;
                case kHostNameKey:
                    HostPlayerName = value;
                    return true;
                case kLobbyJoinable:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Queues a pair only when the key and the value are both non-empty and the server value is
        /// missing or different. For example, a local Name of "Room" against a server value of
        /// "Room" is skipped. The return value reports whether the pair was queued.
        /// </summary>
        bool CollectionLobbyAttributesWaitToUpdate(string dataKey, string dataValue)
        {
            lock (mLockObject)
            {
                if (!string.IsNullOrEmpty(dataKey) && !string.IsNullOrEmpty(dataValue))
                {
                    string dataValueFromServer = MatchMakingHelper.GetLobbyAttributeByKey(LobbyId, dataKey);
                    if (dataValueFromServer == null || !dataValueFromServer.Equals(dataValue))
                    {
                        mPendingLobbyAttributes.Add(new KeyValuePair<string, string>(dataKey, dataValue));
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Adds all pending pairs as public attributes to one modification handle and sends a
        /// single UpdateLobby request. It returns false only when no modification handle can be
        /// obtained. The pending list is left as is, and the next UpdateLobbyAttributes clears it.
        /// </summary>
        bool UpdateCollectedLobbyAttributes(string lobbyId)
        {
            if (mPendingLobbyAttributes.Count < 1)
            {
                return true;
            }

            global::Epic.OnlineServices.Lobby.LobbyModification lobbyModification = null;
            if (!MatchMakingHelper.GetLobbyModification(lobbyId, out lobbyModification))
            {
                return false;
            }

            // 将所有需要更新的属性都添加到LobbyModification中，之后执行一次UpdateLobby请求

            for (int i = 0; i < mPendingLobbyAttributes.Count; i++)
            {
                AttributeDataValue attributeValue = new AttributeDataValue();
                attributeValue.AsUtf8 = mPendingLobbyAttributes[i].Value;

                AttributeData attributeData = new AttributeData();
                attributeData.Key = mPendingLobbyAttributes[i].Key;
                attributeData.Value = attributeValue;

                LobbyModificationAddAttributeOptions lobbyAddAttributeOption = new LobbyModificationAddAttributeOptions();
                lobbyAddAttributeOption.Attribute = attributeData;
                lobbyAddAttributeOption.Visibility = LobbyAttributeVisibility.Public; // 公开的
                lobbyModification.AddAttribute(lobbyAddAttributeOption);
            }

            UpdateLobbyOptions updateLobbyOptions = new UpdateLobbyOptions();
            updateLobbyOptions.LobbyModificationHandle = lobbyModification;
            MatchMakingHelper.LobbyInterfaceHandle.UpdateLobby(updateLobbyOptions, null,
                callbackInfo =>
                {
                });
            
            // The modification handle is released as soon as UpdateLobby returns, not inside the
            // completion callback.
            MatchMakingHelper.ReleaseLobbyModification(lobbyModification);
            return true;
        }


        /// <summary>
        /// A missing or unparseable attribute leaves joinable false, so such a lobby counts as not
        /// joinable.
        /// </summary>
        public bool CheckLobbyJoinable()
        {
            string lobbyJoinable = MatchMakingHelper.GetLobbyAttributeByKey(this.LobbyId, kLobbyJoinable);

            bool joinable = false;
            bool.TryParse(lobbyJoinable, out joinable);

            return joinable;
        }

        /// <summary>
        /// Releases the details handle this beacon owns, the last one stored by the constructor or
        /// by UpdateLocalLobbyAttributes.
        /// </summary>
        ~EpicLobbyBeacon()
        {
            MatchMakingHelper.ReleaseLobbyDetails(this.LobbyDetailsHandle);
        }

        /// <summary>
        /// The local value is always stored, while the server write still follows the host-only and
        /// non-empty rules of UpdateSingleLobbyAttribute.
        /// </summary>
        public void SetMetaData(string key, string value)
        {
            lock (mLockObject)
            {
                UpdateSingleLobbyAttribute(key, value);
                mMetaData[key] = value;
            }
        }
        /// <summary>
        /// TryGetValue sets the out string to null when the key is absent, so a missing key returns
        /// null rather than an empty string.
        /// </summary>
        public string GetMetaDataItem(string key)
        {
            string Value = string.Empty;
            lock (mLockObject)
            {
                mMetaData.TryGetValue(key, out Value);
            }
            return Value;
        }

        /// <summary>
        /// The name is stored locally first, then written to the server only if this client is the
        /// host and the name is non-empty.
        /// </summary>
        public void SetHostPlayerName(string hostName)
        {
            HostPlayerName = hostName;
            UpdateSingleLobbyAttribute(kHostNameKey, HostPlayerName);
        }
    }
}
