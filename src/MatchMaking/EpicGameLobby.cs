using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Carbon.Online.Profile;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Systems.Online.Epic.Network;
using Systems.Online.Epic.Profile;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Systems.Online.Epic.MatchMaking
{

    /// <summary>
    /// This is an implementation of the Carbon.Online.ILobbySession.
    /// Carbon External Lobby Interface, that abstracts away networking stack specifics
    /// </summary>
    internal class EpicGameLobby : EpicPlayerGroupProxy, ILobbySession
    {
        #region Members

        /// <summary>
        /// Member that encapsulates an EOS lobby detailshandle that defines the lobby
        /// </summary>
        protected EpicLobbyBeacon mLobbyBeacon { get; private set; }
        private Dictionary<string, ILobbyMember> mLobbyMembers;

        /// <summary>
        /// Notification ids, very important for memory management 
        /// over the litfetime of game lobby.
        /// </summary>
        private ulong mOnLobbyDataUpdate;
        private ulong mOnLobbyMemberDataUpdate;
        private ulong mOnLobbyMemberStatusUpdate;

        #endregion

        #region Helper Vars

        /// <summary>
        /// Returns product user Id for the local environment.
        /// </summary>
        public ProductUserId ProductId { get { return MatchMakingHelper.LocalUserId; } }

        /// <summary>
        /// Returns string formatted product user Id for the local environment.
        /// </summary>
        public string StrProductId { get { return MatchMakingHelper.GetStringFromProductUserId(ProductId); } }

        /// <summary>
        /// Returns helper for match making service
        /// </summary>
        protected EpicOnlineMatchMakingHelper MatchMakingHelper { get { return mLobbyBeacon.MatchMakingHelper; } }

        #endregion

        #region Public API Vars

        /// <summary>
        /// Game kit/engine specific id for lobby associated with this group.
        /// </summary>
        public string LobbyID
        {
            get { return mLobbyBeacon.LobbyId; }
        }

        /// <summary>
        /// Returns the id associated with the lobby
        /// </summary>
        public string Id
        {
            get { return mLobbyBeacon.Id; }
        }

        /// <summary>
        /// Returns the host assigned name to the game lobby
        /// </summary>
        public string Name
        {
            get { return mLobbyBeacon.Name; }
        }

        /// <summary>
        /// Returns the playlists that will be processed as part 
        /// of this lobby's match requests.
        /// </summary>
        public string Playlist
        {
            get { return mLobbyBeacon.Playlist; }
            set { mLobbyBeacon.Playlist = value; }
        }

        /// <summary>
        /// Indicates the compatible build that can be looked for by the clients during 
        /// match making. Name pretty much self explainatory.
        /// </summary>
        public int Build
        {
            get { return mLobbyBeacon.Build; }
        }

        /// <summary>
        /// Indicates if the session is joinable, does not indicate join in process.
        /// Host's client would flip this flag to false while taking players away from matchmaking
        /// client.
        /// </summary>
        public LobbyJoinableState JoinState
        {
            get { return mLobbyBeacon.JoinState; }
            set { mLobbyBeacon.JoinState = value; }
        }

        /// <summary>
        /// Automatch state for the lobby
        /// </summary>
        public AutomatchState AutomatchState
        {
            get
            {
                return mLobbyBeacon.AutomatchState;
            }
            set
            {
                // Only the host changes the automatch state, and only when the value actually
                // differs. Other callers are ignored without error.
                if (mLobbyBeacon.AutomatchState != value && IsHost)
                {
                    mLobbyBeacon.AutomatchState = value;
                }
            }
        }

        /// <summary>
        /// Number of players currently available in the session
        /// </summary>
        public int SlotsActive { get { return mMembers.Count; } }

        /// <summary>
        /// Maximum number of players for the session
        /// </summary>
        public int SlotsMaximum { get { return MaxMemberCount; } }

        public MatchType MatchType { get { return mLobbyBeacon.MatchType; } }

        public string RankingStat { get { return mLobbyBeacon.RankingStat; } }

        /// <summary>
        /// Returns all meta data as key value pairs
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> KeyValues { get { return mLobbyBeacon.KeyValues; } }

        public string Ticket
        {
            // This implementation has no ticket, so the value is always empty.
            get { return string.Empty;}
        }

        /// <summary>
        /// Returns Lobby Member for this lobby
        /// </summary>
        public IEnumerable<ILobbyMember> Members { get { return mLobbyMembers.Values; } }

        /// <summary>
        /// Returns the selected map for the game session.
        /// </summary>
        public Suid SelectedMapID { get { return mLobbyBeacon.SelectedMapID; } }

        /// <summary>
        /// Returns whether or not the local player is the host for the game lobby
        /// </summary>
        public bool IsHost { get { return mLobbyBeacon.IsHost; } }

        /// <summary>
        /// Returns the NetworkPlayerID of the game lobby host
        /// </summary>
        public NetworkPlayerID HostPlayerID { get { return mLobbyBeacon.HostPlayerID; } }

        /// <summary>
        /// Retruns the host player's display name for the game lobby
        /// </summary>
        public string HostPlayerName { get { return mLobbyBeacon.HostPlayerName; } }
        #endregion

        #region Event Delegates

        /// <summary>
        /// Delegate for when a lobby member joins the lobby session
        /// </summary>
        public OnLobbyMemberJoined OnLobbyMemberJoined;

        /// <summary>
        /// Delegate for when the lobby session's host migrates
        /// </summary>
        public OnLobbyHostMigrated OnLobbyHostMigrated;

        /// <summary>
        /// Delegate for the Lobby's leave callback
        /// </summary>
        public Action<EpicGameLobby> OnLeave { get; set; }

        #endregion

        #region Public API Constructors

        /// <summary>
        /// Constructor for the game lobby
        /// </summary>
        /// <param name="matchmakingHelper"></param>
        /// <param name="lobbyId"></param>
        public EpicGameLobby(EpicOnlineMatchMakingHelper matchmakingHelper, string lobbyId)
        {
            mLobbyBeacon = new EpicLobbyBeacon(matchmakingHelper, lobbyId);
        }

        /// <summary>
        /// Constructor for the game lobby
        /// </summary>
        /// <param name="beacon"></param>
        public EpicGameLobby(EpicLobbyBeacon beacon)
        {
            mLobbyBeacon = beacon;
        }

        /// <summary>
        /// Initializes the EpicGameLobby (ILobbySession Interface)
        /// </summary>
        public void Initialize(INetworkService netService, int teamID = -1)
        {
            ProductUserId lobbyOwnerId = new ProductUserId();

            // Get lobby owner id
            MatchMakingHelper.GetLobbyOwnerId(mLobbyBeacon.LobbyDetailsHandle, out lobbyOwnerId);

            // The member map is created before the notifications are registered and before the
            // local member is added. The callbacks and UpdateRemoteMemberData both write into it.
            mLobbyMembers = new Dictionary<string, ILobbyMember>();

            // Set up notifications for all the assets to keep up-to-date with the game lobby ( update, player events )
            mOnLobbyDataUpdate = MatchMakingHelper.LobbyInterfaceHandle.AddNotifyLobbyUpdateReceived(new AddNotifyLobbyUpdateReceivedOptions(), null, OnLobbyDataUpdated);
            mOnLobbyMemberDataUpdate = MatchMakingHelper.LobbyInterfaceHandle.AddNotifyLobbyMemberUpdateReceived(new AddNotifyLobbyMemberUpdateReceivedOptions(), null, OnLobbyMemberDataUpdated);
            mOnLobbyMemberStatusUpdate = MatchMakingHelper.LobbyInterfaceHandle.AddNotifyLobbyMemberStatusReceived(new AddNotifyLobbyMemberStatusReceivedOptions(), null, OnLobbyMemberStatusUpdated);

            // Add the local member to the lobby members
            NetworkPlayerID localPlayerId = new NetworkPlayerID(StrProductId);
            EpicLobbyMember localMember = new EpicLobbyMember(MatchMakingHelper, localPlayerId, LobbyID);
            // Setting TeamID after construction publishes the team as a member attribute, but only
            // when it differs from the default of 0. A team of 0 is still published by the
            // attribute push in the constructor.
            localMember.TeamID = teamID;
            mLobbyMembers[StrProductId] = localMember;

            // Setup EpicPlayerGroupProxy specifics
            Initialize(LobbyID, lobbyOwnerId, mLobbyBeacon.SlotsMaximum, netService, MatchMakingHelper);

            // Update other members
            UpdateRemoteMemberData();

            // These handlers are subscribed last and removed in Cleanup. Cleanup must run once per
            // Initialize, or the handlers are attached twice.
            OnLobbyJoinableChanged += UpdateLobbyJoinable;
            OnLobbyMaxMemberChanged += UpdateLobbyMaxMemberCount;
        }

        public void Update()
        {
            // Players reported as joined wait here until their member entry has a display name;
            // OnPlayerJoined only fires once DisplayNameUpdated is true, so listeners never see
            // the "<INVALID>" placeholder.
            if (JoinedPlayers.Count > 0)
            {
                // The loop walks backwards because entries are removed from JoinedPlayers inside
                // it, which keeps the remaining indices valid.
                for (int i = JoinedPlayers.Count - 1; i >= 0; i--)
                {
                    string playerID = MatchMakingHelper.GetStringFromNetworkPlayerId(JoinedPlayers[i]);
                    // A joined player with no member entry yet stays queued and is checked again
                    // on the next Update call.
                    if (mLobbyMembers.TryGetValue(playerID, out ILobbyMember member))
                    {
                        var epicMember = member as EpicLobbyMember;
                        if (epicMember.DisplayNameUpdated)
                        {
                            OnPlayerJoined(JoinedPlayers[i]);
                            JoinedPlayers.Remove(JoinedPlayers[i]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Initialize the lobby from a beacon, if a cheeky nestly bunny wants to stray away from 
        /// typical matchmaking flow.
        /// </summary>
        /// <param name="beacon"></param>
        public void InitializeFromBeacon(ILobbyBeacon beacon)
        {
            mLobbyBeacon.InitializeFromBeacon(beacon);
        }

        /// <summary>
        /// Helper to update the internal and local for all the member associated with the game lobby
        /// </summary>
        private void UpdateRemoteMemberData()
        {
            // Members are read by index up to the service's current count. Indices whose lookup
            // fails are skipped, and members already present are refreshed rather than replaced.
            uint memberCount = MatchMakingHelper.GetMemberCount(LobbyID);
            for (uint i = 0; i < memberCount; ++i)
            {
                ProductUserId memberID = null;

                if (MatchMakingHelper.GetMemberByIndex(LobbyID, i, out memberID))
                {
                    string userIdStr = MatchMakingHelper.GetStringFromProductUserId(memberID);
                    ILobbyMember member = null;
                    EpicLobbyMember epicLobbyMember = null;

                    var playerID = MatchMakingHelper.GetNetworkPlayerIDFromString(userIdStr);

                    if (!mLobbyMembers.TryGetValue(userIdStr, out member))
                    {
                        epicLobbyMember = new EpicLobbyMember(MatchMakingHelper, playerID, LobbyID);
                        mLobbyMembers[userIdStr] = epicLobbyMember;
                    }
                    else
                    {
                        epicLobbyMember = member as EpicLobbyMember;
                    }

                    epicLobbyMember.Update();
                    // A connection is opened for every member the service lists, the local player
                    // included.
                    mNetworkService.ConnectionManager.OpenConnection(playerID);
                }
            }
        }
        #endregion

        #region OnLobby Updated Notification Callback
        /// <summary>
        /// Callback for when data corresponding to the lobby is updated
        /// </summary>
        /// <param name="callbackInfo"></param>
        private void OnLobbyDataUpdated(LobbyUpdateReceivedCallbackInfo callbackInfo)
        {
            // The notifications are registered for every lobby, so each callback ignores events
            // for other lobby ids.
            if (callbackInfo.LobbyId != LobbyID)
            {
                return;
            }

            var networkId = mLobbyBeacon.HostPlayerID;
            mLobbyBeacon.UpdateLocalLobbyData();

            if (networkId != mLobbyBeacon.HostPlayerID)
            {
                InternalHostMigrated(
                    MatchMakingHelper.GetNetworkPlayerIDFromString(callbackInfo.LobbyId).ID,
                    networkId,
                    mLobbyBeacon.HostPlayerID);
            }
        }
        #endregion

        #region OnLobbyMemberDataUpdate Notification Callback
        /// <summary>
        /// Callback for when lobby member data updates.
        /// </summary>
        /// <param name="callbackInfo"></param>
        private void OnLobbyMemberDataUpdated(LobbyMemberUpdateReceivedCallbackInfo callbackInfo)
        {
            if (callbackInfo.LobbyId != LobbyID)
            {
                return;
            }

            ILobbyMember member = null;
            EpicLobbyMember epicLobbyMember = null;
            string userIdStr = MatchMakingHelper.GetStringFromProductUserId(callbackInfo.TargetUserId);
            var playerID = MatchMakingHelper.GetNetworkPlayerIDFromString(userIdStr);

            // Member data can arrive before the Joined status. In that case the entry is created
            // here and OnLobbyMemberJoined is raised, since the later Joined status finds the entry
            // and raises nothing.
            if (!mLobbyMembers.TryGetValue(userIdStr, out member))
            {
                epicLobbyMember = new EpicLobbyMember(MatchMakingHelper, playerID, LobbyID);
                mLobbyMembers[userIdStr] = epicLobbyMember;

                if (OnLobbyMemberJoined != null)
                {
                    OnLobbyMemberJoined(LobbyID, userIdStr);
                }
            }
            else
            {
                epicLobbyMember = member as EpicLobbyMember;
            }

            epicLobbyMember.Update();
        }

        #endregion

        #region OnLobbyMemberStatus Notification Callback

        /// <summary>
        /// Callback for when the members status ( JOINED, LEFT, PROMOTED, DISCONNECT )
        /// </summary>
        /// <param name="callbackInfo"></param>
        protected void OnLobbyMemberStatusUpdated(LobbyMemberStatusReceivedCallbackInfo callbackInfo)
        {
            if (callbackInfo.LobbyId != LobbyID)
            {
                return;
            }

            ILobbyMember member = null;
            string userIdStr = MatchMakingHelper.GetStringFromProductUserId(callbackInfo.TargetUserId);
            var playerID = MatchMakingHelper.GetNetworkPlayerIDFromString(userIdStr);

            if (callbackInfo.CurrentStatus == LobbyMemberStatus.Joined)
            {
                // A member is created and OnLobbyMemberJoined fires only for an id not already
                // tracked, so a repeated Joined status raises no second event. Attributes are
                // still refreshed and the connection is still opened on every Joined status.
                if (!mLobbyMembers.TryGetValue(userIdStr, out member))
                {
                    member = new EpicLobbyMember(MatchMakingHelper, playerID, LobbyID);
                    mLobbyMembers[userIdStr] = member;

                    if (OnLobbyMemberJoined != null)
                    {
                        OnLobbyMemberJoined(LobbyID, userIdStr);
                    }
                }

                (member as EpicLobbyMember).Update();
                mNetworkService.ConnectionManager.OpenConnection(playerID);
            }
            else if (callbackInfo.CurrentStatus == LobbyMemberStatus.Closed ||
                     callbackInfo.CurrentStatus == LobbyMemberStatus.Left ||
                     callbackInfo.CurrentStatus == LobbyMemberStatus.Kicked ||
                     callbackInfo.CurrentStatus == LobbyMemberStatus.Disconnected)
            {
                HandlePlayerLeft(new NetworkPlayerID(userIdStr));
                mNetworkService.ConnectionManager.RequestCloseConnection(playerID);
            }
            else if (callbackInfo.CurrentStatus == LobbyMemberStatus.Promoted)
            {
                // The host id is read before the lobby data is refreshed, so it can be compared
                // with the refreshed value to detect a migration.
                var currHostId = mLobbyBeacon.HostPlayerID;
                mLobbyBeacon.UpdateLocalLobbyData();

                // When the local player is the new host, the beacon's host name is set from local
                // data rather than waiting on lobby attributes.
                if (mLobbyBeacon.HostPlayerID.IsLocalPlayer())
                {
                    mLobbyBeacon.SetHostPlayerName(playerID.GetDisplayName());
                }

                if (currHostId != mLobbyBeacon.HostPlayerID)
                {
                    HostMigrated(currHostId, mLobbyBeacon.HostPlayerID);
                }
            }
        }
        #endregion

        #region ILobbySession Interface

        /// <summary>
        /// Clean up callbacks and notificayions for a given lifetime
        /// of the lobby
        /// </summary>
        public void Cleanup()
        {
            // The notification ids stored in Initialize are released here. Without this, the
            // service keeps calling into this instance after it is gone.
            MatchMakingHelper.LobbyInterfaceHandle.RemoveNotifyLobbyUpdateReceived(mOnLobbyDataUpdate);
            MatchMakingHelper.LobbyInterfaceHandle.RemoveNotifyLobbyMemberUpdateReceived(mOnLobbyMemberDataUpdate);
            MatchMakingHelper.LobbyInterfaceHandle.RemoveNotifyLobbyMemberStatusReceived(mOnLobbyMemberStatusUpdate);
            OnLobbyJoinableChanged -= UpdateLobbyJoinable;
            OnLobbyMaxMemberChanged -= UpdateLobbyMaxMemberCount;
        }

        /// <summary>
        /// Task to clean up resources
        /// </summary>
        internal IRequest<EmptyResponse> Shutdown(EpicRunner runner)
        {
            return new Tasks.LeaveLobbyTask(MatchMakingHelper, this);
        }

        /// <summary>
        /// Leave the current lobby / match-making.
        /// </summary>
        public override void Leave()
        {
            // The base leave runs first. Display names are then cleared, the leave request runs,
            // and OnLeave fires last so listeners see a lobby that has already left.
            base.Leave();
            ((EpicPlayerIDManager)NetworkPlayerIDManager.Instance).ClearMemberDisplayNames();
            Shutdown(MatchMakingHelper.Runner).Execute();

            if (OnLeave != null)
            {
                OnLeave(this);
            }
        }

        /// <summary>
        /// Set the to be played map for the session. Only the host can 
        /// set this.
        /// </summary>
        /// <param name="mapID"></param>
        public void SetMapID(Suid mapID)
        {
            // Non-hosts return without error, so a call from a client leaves the map unchanged.
            if (!IsHost)
            {
                return;
            }

            mLobbyBeacon.SelectedMapID = mapID;
        }

        /// <summary>
        /// Set the max number of slots for a given lobby session.
        /// Only the host can do this.
        /// </summary>
        /// <param name="slotMax"></param>
        public void SetSlotMax(int slotMax)
        {
            // Non-hosts return without error. For the host, the new maximum goes to the beacon
            // only.
            if (!IsHost)
            {
                return;
            }

            mLobbyBeacon.SlotsMaximum = slotMax;
        }

        public void SetMetaData(string key, string value)
        {
            MatchMakingHelper.SetLobbyAttribute(LobbyID, key, value);
        }

        public void SetLobbyConfigMetaData(string key, string value)
        {
            MatchMakingHelper.SetLobbyAttribute(LobbyID, key, value);
        }

        /// <summary>
        /// No host check is made here, unlike the AutomatchState setter.
        /// </summary>
        public void SetGameLobbyCreated()
        {
            mLobbyBeacon.AutomatchState = AutomatchState.GameLobbyCreated;
        }

        /// <summary>
        /// Function to get lobby member given the string id
        /// </summary>
        /// <param name="id"></param>
        /// <param name="member"></param>
        /// <returns></returns>
        public bool TryGetMember(string id, out ILobbyMember member)
        {
            return mLobbyMembers.TryGetValue(id, out member);
        }

        private void UpdateLobbyJoinable(string lobbyId, bool joinable)
        {
            // The joinable flag is written as a lobby attribute under a system key, as "True" or
            // "False" from bool.ToString, and only by the host.
            if (IsHost)
            {
                MatchMakingHelper.SetLobbyAttribute(lobbyId, EpicLobbyBeacon.kLobbyJoinable, joinable.ToString());
            } 
        }

        private void UpdateLobbyMaxMemberCount(string lobbyId, int maxMemberCount)
        {
            // A negative count would wrap to a large value in this unsigned cast. For example, -1
            // becomes 4294967295.
            MatchMakingHelper.SetLobbyMaxMembers(lobbyId, (uint) maxMemberCount);
        }

        #endregion

        #region EpicPlayerProxy Overrides

        protected override void InternalPlayerJoin(NetworkPlayerID playerID)
        {
            ILobbyMember member = null;
            string userIdStr = null;
            playerID.GetStringIDs(out userIdStr);

            // A member entry is created only when missing, so an entry already filled by a status
            // or data callback keeps its name and team.
            if (!mLobbyMembers.TryGetValue(userIdStr, out member))
            {
                member = new EpicLobbyMember(MatchMakingHelper, playerID, LobbyID);
                mLobbyMembers[userIdStr] = member;
            }

            base.InternalPlayerJoin(playerID);
        }

        protected override void InternalPlayerLeave(NetworkPlayerID playerID)
        {
            string userIdStr = null;
            playerID.GetStringIDs(out userIdStr);

            // Removing a missing key is a no-op, so a repeated leave for the same player is
            // harmless here.
            mLobbyMembers.Remove(userIdStr);

            base.InternalPlayerLeave(playerID);
        }

        public void HostMigrated(NetworkPlayerID newHost)
        {
            var message = new LobbyHostMigrateMessage(newHost, GroupId);
            Send(message);
        }

        #endregion

        #region EpicLobbyMember Class

        /// <summary>
        /// An implementation of the ILobbyMember interface, that bridges
        /// chasm between EOS SDK and generic lobby session's ILobbyMember interface.
        /// </summary>
        internal class EpicLobbyMember : ILobbyMember
        {
            /// <summary>
            /// Member attributes share this prefix so they stay apart from lobby-level keys. The
            /// team key becomes "__member__teamid" and the name key "__member__name".
            /// </summary>
            public const string kMemberKVPrefix = "__member__";
            public const string kMemberTeamID = kMemberKVPrefix + "teamid";
            public const string kMemberDisplayName = kMemberKVPrefix + "name";
            private Dictionary<string, string> mMetaData = new Dictionary<string, string>();
            /// <summary>
            /// This is true once a real name is known: at construction for the local player, or
            /// after Update reads a name attribute for a remote one. It never returns to false.
            /// </summary>
            public bool DisplayNameUpdated { get; private set; }

            #region Members

            /// <summary>
            /// Encapsulated network id, for the memeber, supplied 
            /// by the Network Service, and concurs with the NetworkConnection
            /// and ConnectionID.
            /// </summary>
            public NetworkPlayerID MemberNetworkID { get; private set; }

            /// <summary>
            /// EOS specific id for the lobby member.
            /// </summary>
            public ProductUserId MemberProductUserId { get { return mMatchMakingHelper.GetProductUserIdFromNetworkPlayerID(MemberNetworkID); } }

            /// <summary>
            /// Id specific to carbon kit.
            /// </summary>
            public string Id { get { return MemberNetworkID.ID.ToString(); } }

            /// <summary>
            /// Avatar for the member.
            /// </summary>
            public IPlayerAvatar Avatar { get { return mAvatar; } }

            /// <summary>
            /// Return the display name for the member, associated with their EOS account.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    return mDisplayName;
                }
                private set
                {
                    // Only a changed name is pushed. UpdateSingleLocalMemberAttribute then writes
                    // it only for the local player and only when non-empty.
                    if (mDisplayName != value)
                    {
                        UpdateSingleLocalMemberAttribute(kMemberDisplayName, value);
                        mDisplayName = value;
                    }
                }
            }

            /// <summary>
            /// Team Id for the lobby member, infomred by matchmaking
            /// or host upon making the lobby session.
            /// </summary>
            public int TeamID
            {
                get
                {
                    return mTeamID;
                }
                set
                {
                    // The attribute write happens before the field is stored. It is skipped for
                    // remote members, whose team comes from the service.
                    if (mTeamID != value)
                    {
                        UpdateSingleLocalMemberAttribute(kMemberTeamID, value.ToString());
                        mTeamID = value;
                    }
                }
            }

            /// <summary>
            /// Returns all meta data as key value pairs
            /// </summary>
            public IEnumerable<KeyValuePair<string, string>> MetaData { get { return mMetaData; } }

            #endregion

            #region Helpers

            EpicOnlineMatchMakingHelper mMatchMakingHelper;
            string mLobbyId;
            EpicPlayerAvatar mAvatar;

            string mDisplayName;
            int mTeamID = 0;

            #endregion

            #region Constructor
            /// <summary>
            /// Contsructor for the lobby member
            /// </summary>
            /// <param name="matchmakingHelper"></param>
            /// <param name="playerID"></param>
            /// <param name="lobbyId"></param>
            public EpicLobbyMember(EpicOnlineMatchMakingHelper matchmakingHelper, NetworkPlayerID playerID, string lobbyId)
            {
                mLobbyId = lobbyId;
                mMatchMakingHelper = matchmakingHelper;
                MemberNetworkID = playerID;
                DisplayNameUpdated = false;

                // Try to initialize with local player settings.
                if (playerID.IsLocalPlayer())
                {
                    DisplayName = playerID.GetDisplayName();
                    DisplayNameUpdated = true;
                    AddLocalMemberInfoToLobbyMemberAttribute();
                }
                else
                {
                    // Remote members start with a placeholder name until Update finds a name
                    // attribute. The placeholder is never written out, because the attribute write
                    // is limited to the local player.
                    DisplayName = "<INVALID>";
                }

                mAvatar = null;
            }

            /// <summary>
            /// Helper to add the information of the local member to the remote lobby session.
            /// This is to cut down the query required to fetch the information for all the remote members.
            /// </summary>
            private void AddLocalMemberInfoToLobbyMemberAttribute()
            {
                mMatchMakingHelper.SetLobbyMemberAttribute(mLobbyId, kMemberTeamID, TeamID.ToString());

                mMatchMakingHelper.SetLobbyMemberAttribute(mLobbyId, kMemberDisplayName, DisplayName);

                string strProductUserID = mMatchMakingHelper.GetStringFromProductUserId(MemberProductUserId);
                ((EpicPlayerIDManager)NetworkPlayerIDManager.Instance).NewPlayer(strProductUserID, DisplayName);
            }

            /// <summary>
            /// Helper to extend the lobby member attribute 
            /// with given key value pair.
            /// </summary>
            /// <param name="dataKey"></param>
            /// <param name="dataValue"></param>
            private void UpdateSingleLocalMemberAttribute(string dataKey, string dataValue)
            {
                // Empty or null values are never sent, and remote members never write attributes
                // for others.
                if (MemberNetworkID.IsLocalPlayer() && !string.IsNullOrEmpty(dataKey) && !String.IsNullOrEmpty(dataValue))
                {
                    mMatchMakingHelper.SetLobbyMemberAttribute(mLobbyId, dataKey, dataValue);
                }
            }

            #endregion
            #region Misc Funtion Implementation

            /// <summary>
            /// Update the lobby member with information from the lobby
            /// session.
            /// </summary>
            public void Update()
            {
                // The metadata map is cleared on every refresh and is not filled again here, so
                // MetaData is always empty after an update.
                mMetaData.Clear();

                // The local member is skipped because its values are the source of these
                // attributes, not a reader of them.
                if (!MemberNetworkID.IsLocalPlayer())
                {
                    string strTeamID = mMatchMakingHelper.GetLobbyMemberAttributeByKey(MemberProductUserId, mLobbyId, kMemberTeamID);
                    if (strTeamID != null)
                    {
                        int teamId;
                        // A team attribute that is missing or not an integer leaves the current
                        // team unchanged.
                        if (int.TryParse(strTeamID, out teamId))
                        {
                            TeamID = teamId;
                        }
                    }

                    string name = mMatchMakingHelper.GetLobbyMemberAttributeByKey(MemberProductUserId, mLobbyId, kMemberDisplayName);
                    // A missing name attribute leaves DisplayNameUpdated as it was. That keeps a
                    // remote player queued in the lobby's Update.
                    if (name != null)
                    {
                        DisplayName = name;
                        DisplayNameUpdated = true;

                        // Each name read is registered with the player id manager under the
                        // product user id string. This runs again on every refresh.
                        string strProductUserID = mMatchMakingHelper.GetStringFromProductUserId(MemberProductUserId);
                        ((EpicPlayerIDManager)NetworkPlayerIDManager.Instance).NewPlayer(strProductUserID, DisplayName);
                    }
                }
            }

            /// <summary>
            /// Automatch info is not used by this implementation.
            /// </summary>
            /// <param name="automatchLobbyMember"></param>
            /// <param name="teamID"></param>
            public void SetAutomatchInfo(AutomatchLobbyMember automatchLobbyMember, int teamID)
            {
            }

            #endregion
        }

        #endregion
    }
}
