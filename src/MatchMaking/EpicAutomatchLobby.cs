/*
 * Keeps an automatch lobby's team layout and match settings in lobby metadata through the base
 * class's GetMetaDataItem and SetMetaData, storing numbers and flags as strings that are parsed
 * back on every read. Initialize publishes the local member's playlist and MMR attributes and
 * registers three lobby notifications; their callbacks refresh local data, re-read the teams and
 * raise this class's events. On the host, mTeamInfo is built by SetTeamCount, filled by
 * AssignPlayerToTeam and RemovePlayer, updated from member attributes, and written to metadata as
 * JSON; non-hosts replace their copy from that JSON in ReadTeamInfo. Until SetTeamCount or
 * ReadTeamInfo has filled mTeamInfo it is null, so the team queries need one of them to run first.
 * Leave or LeaveOnlyRemoveNotify unregisters the notifications.
 */
using System;
using System.Collections.Generic;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using LitJson;
using Carbon.Network;
using Systems.Online.Epic.Network;

namespace Systems.Online.Epic.MatchMaking
{
    internal class EpicAutomatchLobby : EpicLobbyBeacon, IAutomatchLobby
    {
        /// <summary>
        /// Per-member attribute keys, written for the local user in Initialize and read back for
        /// each member by the host in UpdateLobbyMember; the keys below them name lobby-wide
        /// metadata items.
        /// </summary>
        private const string kMemberPlaylistKey = "memberplaylist";
        private const string kMemberMMRKey = "membermmr";
        private const string kAutomatchComplete = "__sys__automatchcomplete";
        private const string kMigrationLobbyNoKey = "__sys__migrationlobbyno";
        private const string kMaxTeamSizeKey = "__sys__maxteamsize";
        private const string kTeamCountKey = "__sys__teamcount";
        private const string kTeamInfoKey = "__sys__teaminfo";
        private const string kCurrentAutomatchStage = "__sys__currentautomatchstage";
        private const string kGameModeIDKey = "__sys__gamoModeID";
        private const string kNumInvitationsFilled = "numInvitationsFilled";
        private const string kNumPlayersMaxInLobbyAtOnce = "numPlayersMaxInLobbyAtOnce";
        private const string kPlayersIDsInLobbyEver = "playersIDsInLobbyEver";
        /// <summary>
        /// Team array whose index equals the team ID, because SetTeamCount builds entry i with
        /// AutomatchTeamInfo(i); on non-hosts it is replaced wholesale by the host's JSON.
        /// </summary>
        private AutomatchTeamInfo[] mTeamInfo;
        
        /// <summary>
        /// Backing list for PlayersIDsInLobbyEver; the getter overwrites it whenever the metadata
        /// item is non-empty.
        /// </summary>
        private List<string> mPlayersIDsInLobbyEver;

        /// <summary>
        /// Public delegate fields that the explicit IAutomatchLobby events further down add
        /// handlers to and remove them from.
        /// </summary>
        public OnLobbyMemberJoined OnLobbyMemberJoined;
        public OnLobbyMemberLeft OnLobbyMemberLeft;
        public OnLobbyHostMigrated OnLobbyHostMigrated;
        /// <summary>
        /// Handles returned by the AddNotify calls in Initialize, kept so the same registrations
        /// can be removed on leaving.
        /// </summary>
        private ulong mLobbyDataUpdateHandle;
        private ulong mLobbyMemberDataUpdateHandle;
        private ulong mLobbyMemberStatusUpdateHandle;
        private EpicNetworkService mNetworkService;

        public event AutomacthPlayerInfoChangedHandler OnAutomacthPlayerInfoChanged;

        public event AutomatchLobbyStartHandler OnAutomatchStart;

        public event PlayerLeaveLobbyHandler OnPlayerLeaveLobby;

        public event PlayerGroupPlayerChatHandler OnLobbyChatMsged;

        public event OnPlayerMigratingFailedHandler OnPlayerMigratingFailed;

        public event OnLobbyDataChanged OnLobbyDataChanged;

        public event LocalPlayerLeaveLobbyHandler OnLocalPlayerLeaveLobby;

        public event PlayerJoinLobbyHandler OnPlayerJoinLobby;

        public string MigrationLobbyId
        {
            get
            {
                // Read through GetMetaDataItem, under the metadata lock.
                return GetMetaDataItem(kMigrationLobbyNoKey) ?? string.Empty;
            }
            // Null is ignored rather than stored, so the constructor's null assignment writes no
            // metadata; reading a missing key yields an empty string.
            set
            {
                if (value != null)
                    SetMetaData(kMigrationLobbyNoKey, value);
            }
        }

        public LobbyDetails MigrationLobbyDetailsHandle { get; set; }
        public int MaxTeamSize
        {
            // A missing or unparsable item reads as 0, because TryParse sets its out value to 0 on
            // failure; with 0, no player fits in any team.
            get
            {
                Int32.TryParse(GetMetaDataItem(kMaxTeamSizeKey), out var int_val);
                return int_val;
            }
            set { SetMetaData(kMaxTeamSizeKey, value.ToString()); }
        }
        public int LocalTeamID { get; private set; }
        public int TeamCount
        {
            get
            {
                Int32.TryParse(GetMetaDataItem(kTeamCountKey), out var int_val);
                return int_val;
            }
            // Only SetTeamCount writes this, so the stored count and the length of mTeamInfo match
            // on the host.
            private set
            {
                SetMetaData(kTeamCountKey, value.ToString());
            }
        }
        public string GameModeID
        {
            get
            {
                return GetMetaDataItem(kGameModeIDKey);
            }
            // Non-hosts' writes are dropped silently.
            private set
            {
                if (IsHost)
                    SetMetaData(kGameModeIDKey, value);
            }
        }
        public int NumInvitationsFilled
        {
            get
            {
                Int32.TryParse(GetMetaDataItem(kNumInvitationsFilled), out var int_val);
                return int_val;
            }
            // Only the host's writes reach metadata; others are dropped.
            set
            {
                if (IsHost)
                    SetMetaData(kNumInvitationsFilled, value.ToString());
            }
        }
        public int NumPlayersMaxInLobbyAtOnce
        {
            get
            {
                Int32.TryParse(GetMetaDataItem(kNumPlayersMaxInLobbyAtOnce), out var int_val);
                return int_val;
            }
            set { SetMetaData(kNumPlayersMaxInLobbyAtOnce, value.ToString()); }
        }
        /// <summary>
        /// Each read deserializes a new list from metadata when the item is present, so changes
        /// made to a returned list only reach metadata by assigning it back through the setter,
        /// which only the host can do and which ignores null.
        /// </summary>
        public List<string> PlayersIDsInLobbyEver { get
            {
                if (mPlayersIDsInLobbyEver == null)
                    mPlayersIDsInLobbyEver = new List<string>();
                var jsonStr = GetMetaDataItem(kPlayersIDsInLobbyEver);
                if (!string.IsNullOrEmpty(jsonStr))
                    mPlayersIDsInLobbyEver = JsonMapper.ToObject<List<string>>(jsonStr);
                return mPlayersIDsInLobbyEver;
            }
            set
            {
                if (IsHost && value != null)
                {
                    mPlayersIDsInLobbyEver = value;
                    SetMetaData(kPlayersIDsInLobbyEver, JsonMapper.ToJson(mPlayersIDsInLobbyEver));
                }
            }
        }

        /// <summary>
        /// Publishes the count and rebuilds every team empty, discarding earlier assignments; for
        /// example 2 gives empty teams 0 and 1.
        /// </summary>
        public void SetTeamCount(int teamCount)
        {
            TeamCount = teamCount;
            mTeamInfo = new AutomatchTeamInfo[teamCount];
            for (int i = 0; i < teamCount; ++i)
                mTeamInfo[i] = new AutomatchTeamInfo(i);
        }

        /// <summary>
        /// teamID indexes mTeamInfo directly, so it must be in range; fullness is exact equality
        /// with MaxTeamSize.
        /// </summary>
        public bool IsTeamFull(int teamID)
        {
            return mTeamInfo[teamID].PlayerCount == MaxTeamSize;
        }

        public bool AllTeamsFull()
        {
            // Loops to TeamCount read from metadata, not to mTeamInfo.Length.
            for (int i = 0; i < TeamCount; ++i)
            {
                if (!IsTeamFull(i))
                    return false;
            }
            return true;
        }

        public int NumEmptyTeams
        {
            get
            {
                int numEmptyTeams = 0;
                foreach (var team in mTeamInfo)
                {
                    if (team.PlayerCount == 0)
                        numEmptyTeams++;
                }
                return numEmptyTeams;
            }
        }

        public int NumTeamsOccupied
        {
            get
            {
                // Mixes the metadata team count with the empty teams counted in the local array.
                return TeamCount - NumEmptyTeams;
            }
        }

        /// <summary>
        /// Returns true only once at least two occupied teams have been seen and one of the
        /// occupied teams so far is below MaxTeamSize; teamID is the last such team. With
        /// MaxTeamSize 2 and counts [1,0,2], team 0 sets teamID 0, team 1 is skipped, and team 2
        /// returns true with 0; with counts [1,0,0] only one team is occupied, so the result is
        /// false with -1.
        /// </summary>
        public bool TeamNeedFilling(out int teamID)
        {
            teamID = -1;
            bool foundOccupiedTeam = false;
            foreach (var team in mTeamInfo)
            {
                if (team.PlayerCount > 0)
                {
                    if (team.PlayerCount < MaxTeamSize)
                        teamID = team.TeamID;

                    if (foundOccupiedTeam && teamID != -1)
                        return true;
                    foundOccupiedTeam = true;
                }
            }
            teamID = -1;
            return false;
        }

        public int CurrentAutomatchStage
        {
            // Initialize sets this to -1 on the host; a missing item reads as 0.
            get
            {
                Int32.TryParse(GetMetaDataItem(kCurrentAutomatchStage), out var int_val);
                return int_val;
            }
            set { SetMetaData(kCurrentAutomatchStage, value.ToString()); }
        }
        public bool AllPlayersIntialized
        {
            // True when no team holds any member, so an empty lobby counts as initialised.
            get
            {
                foreach (var team in mTeamInfo)
                {
                    foreach (var member in team.Members)
                    {
                        // In ranked matches a member also needs an MMR other than -1; in any match
                        // type an empty playlist means not initialised.
                        if ((MatchType == MatchType.Ranked && member.Value.MMR == -1) || string.IsNullOrEmpty(member.Value.Playlist))
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }
        public int LocalTeamMemberCountWhenMatching { get; set; }

        public bool AutomatchCompleted
        {
            // The setter stores bool.ToString(), which Boolean.TryParse accepts; a missing item
            // reads as false.
            get
            {
                Boolean.TryParse(GetMetaDataItem(kAutomatchComplete), out var results);
                return results;
            }
            set { SetMetaData(kAutomatchComplete, value.ToString()); }
        }

        public int GetPlayerHighestMMRByName(string name)
        {
            return 1500;
        }
        public uint PlaylistBitmask { get; private set; }
        public AutomatchTeamInfo[] TeamInfo { get { return mTeamInfo; } }

        /// <summary>
        /// String form of the local user ID, used as the key when looking up the local player in
        /// the team member dictionaries.
        /// </summary>
        public string StrLocalMemberID
        {
            get
            {
                return MatchMakingHelper.GetStringFromProductUserId(MatchMakingHelper.LocalUserId);
            }
        }

        public object SharedLobbyData
        {
            get
            {
                return null;
            }
        }

        public NetworkPlayerID LocalPlayerID { get; private set; }

        /// <summary>
        /// LocalTeamID stays -1 until WriteTeamInfo or ReadTeamInfo finds the local player in a
        /// team.
        /// </summary>
        public EpicAutomatchLobby(EpicOnlineMatchMakingHelper matchmakingHelper, string lobbyId) : base(matchmakingHelper, lobbyId)
        {
            MigrationLobbyId = null;
            OnLobbyChatMsged = null;
            OnPlayerMigratingFailed = null;
            OnPlayerMigratingFailed?.Invoke(0);
            OnLobbyDataChanged = null;
            OnLobbyDataChanged?.Invoke(0);
            LocalTeamID = -1;
        }

        /// <summary>
        /// Order matters: beacon settings are copied first, the host resets the stage, the local
        /// attributes are published, and only then are notifications registered. The registrations
        /// are not filtered by lobby, so each callback checks LobbyId itself.
        /// </summary>
        public void Initialize(ILobbyBeacon configBeacon, uint localPlaylistBitmask, int automatchMMR)
        {
            {
                if (configBeacon != null)
                {
                    InitializeFromBeacon(configBeacon);
                }

                if (IsHost)
                {
                    CurrentAutomatchStage = -1;
                }

                // These are the values the host reads back for this member in UpdateLobbyMember to
                // fill in playlist and MMR.
                MatchMakingHelper.SetLobbyMemberAttribute(LobbyId, kMemberPlaylistKey, localPlaylistBitmask.ToString());
                MatchMakingHelper.SetLobbyMemberAttribute(LobbyId, kMemberMMRKey, automatchMMR.ToString());

                // Each handle is stored so that Leave or LeaveOnlyRemoveNotify can remove exactly
                // this registration.
                mLobbyDataUpdateHandle = MatchMakingHelper.LobbyInterfaceHandle.AddNotifyLobbyUpdateReceived(new AddNotifyLobbyUpdateReceivedOptions(), null, OnLobbyDataUpdated);
                mLobbyMemberDataUpdateHandle = MatchMakingHelper.LobbyInterfaceHandle.AddNotifyLobbyMemberUpdateReceived(new AddNotifyLobbyMemberUpdateReceivedOptions(), null, OnLobbyMemberDataUpdated);
                mLobbyMemberStatusUpdateHandle = MatchMakingHelper.LobbyInterfaceHandle.AddNotifyLobbyMemberStatusReceived(new AddNotifyLobbyMemberStatusReceivedOptions(), null, OnLobbyMemberStatusUpdated);
            }
        }

        public void Update()
        {
        }


        public void SetMaxSearchSlots(int maxSlots)
        {
            // SlotsMaximum belongs to the base beacon; this only forwards the value.
            SlotsMaximum = maxSlots;
        }

        public void SetAutomatchCompletedStatus(bool completed)
        {
            AutomatchCompleted = completed;
        }
        event OnLobbyHostMigrated IAutomatchLobby.OnLobbyHostMigrated
        {
            add
            {
                OnLobbyHostMigrated += value;
            }

            remove
            {
                OnLobbyHostMigrated -= value;
            }
        }

        event OnLobbyMemberJoined IAutomatchLobby.OnLobbyMemberJoined
        {
            add
            {
                OnLobbyMemberJoined += value;
            }

            remove
            {
                OnLobbyMemberJoined -= value;
            }
        }

        event OnLobbyMemberLeft IAutomatchLobby.OnLobbyMemberLeft
        {
            add
            {
                OnLobbyMemberLeft += value;
            }

            remove
            {
                OnLobbyMemberLeft -= value;
            }
        }

        /// <summary>
        /// Stops the callbacks without leaving the lobby and without raising
        /// OnLocalPlayerLeaveLobby.
        /// </summary>
        public void LeaveOnlyRemoveNotify()
        {
            MatchMakingHelper.LobbyInterfaceHandle.RemoveNotifyLobbyUpdateReceived(mLobbyDataUpdateHandle);
            MatchMakingHelper.LobbyInterfaceHandle.RemoveNotifyLobbyMemberUpdateReceived(mLobbyMemberDataUpdateHandle);
            MatchMakingHelper.LobbyInterfaceHandle.RemoveNotifyLobbyMemberStatusReceived(mLobbyMemberStatusUpdateHandle);
        }

        /// <summary>
        /// Notifications are removed before the leave request so no further callbacks arrive for
        /// this lobby; listeners hear of the leave before LeaveLobby is sent, and the request's
        /// result is ignored.
        /// </summary>
        public void Leave()
        {
            MatchMakingHelper.LobbyInterfaceHandle.RemoveNotifyLobbyUpdateReceived(mLobbyDataUpdateHandle);
            MatchMakingHelper.LobbyInterfaceHandle.RemoveNotifyLobbyMemberUpdateReceived(mLobbyMemberDataUpdateHandle);
            MatchMakingHelper.LobbyInterfaceHandle.RemoveNotifyLobbyMemberStatusReceived(mLobbyMemberStatusUpdateHandle);
            OnLocalPlayerLeaveLobby?.Invoke();
            var options = new LeaveLobbyOptions { LobbyId = this.LobbyId, LocalUserId = MatchMakingHelper.LocalUserId };
            MatchMakingHelper.LobbyInterfaceHandle.LeaveLobby(options, null, info => { });
        }

        /// <summary>
        /// Host ID and completion flag are captured before UpdateLocalLobbyData so that changes can
        /// be detected afterwards; a migration is reported only when the previous host ID was
        /// valid.
        /// </summary>
        private void OnLobbyDataUpdated(LobbyUpdateReceivedCallbackInfo callbackInfo)
        {
            if (callbackInfo.LobbyId != this.LobbyId)
                return;
            var lastHostID = this.HostPlayerID;
            bool wasCompleted = AutomatchCompleted;
            UpdateLocalLobbyData();
            if (lastHostID.IsValid() && !this.HostPlayerID.Equals(lastHostID))
            {
                if (OnLobbyHostMigrated != null)
                    OnLobbyHostMigrated(callbackInfo.LobbyId);
            }
            // On non-hosts this replaces the team array with the host's JSON; on the host it does
            // nothing.
            ReadTeamInfo();

            // Raised on every data update for this lobby, whether or not player info changed.
            OnAutomacthPlayerInfoChanged?.Invoke(0, false);

            // The match starts with the update that first shows the automatch completed.
            if (!wasCompleted && AutomatchCompleted)
                OnAutomatchStart?.Invoke(LobbyId, MatchType);
        }

        /// <summary>
        /// Only the host processes member attribute changes; other members see their effect through
        /// the team info metadata the host writes.
        /// </summary>
        private void OnLobbyMemberDataUpdated(LobbyMemberUpdateReceivedCallbackInfo callbackInfo)
        {
            if (callbackInfo.LobbyId != this.LobbyId)
                return;
            if (IsHost)
            {
                var memberID = MatchMakingHelper.GetStringFromProductUserId(callbackInfo.TargetUserId);
                UpdateLobbyMember(memberID);
            }
        }

        private void OnLobbyMemberStatusUpdated(LobbyMemberStatusReceivedCallbackInfo callbackInfo)
        {
            if (callbackInfo.LobbyId != this.LobbyId)
                return;
            var memberID = MatchMakingHelper.GetStringFromProductUserId(callbackInfo.TargetUserId);
            if (!MatchMakingHelper.GetLobbyDetailsInfo(this.LobbyId, out var lobbyInfo))
                return;
            // Active slots are derived from the lobby details, for example MaxMembers 8 and
            // AvailableSlots 3 give 5; if the details cannot be read, the handler returns before
            // raising any event.
            SlotsActive = (int)(lobbyInfo.MaxMembers - lobbyInfo.AvailableSlots);

            if (IsHost)
                UpdateLobbyMember(memberID);
            if (callbackInfo.CurrentStatus == LobbyMemberStatus.Joined)
            {
                // OnPlayerJoinLobby receives kInvalidID rather than the member's ID; the string ID
                // only reaches OnLobbyMemberJoined.
                OnPlayerJoinLobby?.Invoke(NetworkPlayerID.kInvalidID);
                if (OnLobbyMemberJoined != null)
                    OnLobbyMemberJoined(LobbyId, memberID);
            }
            else if (callbackInfo.CurrentStatus == LobbyMemberStatus.Left || callbackInfo.CurrentStatus == LobbyMemberStatus.Disconnected || callbackInfo.CurrentStatus == LobbyMemberStatus.Closed || callbackInfo.CurrentStatus == LobbyMemberStatus.Kicked)
            {
                // Left, Disconnected, Closed and Kicked all count as leaving; any other status
                // raises neither join nor leave events.
                OnPlayerLeaveLobby?.Invoke();
                if (OnLobbyMemberLeft != null)
                    OnLobbyMemberLeft(LobbyId, memberID);
            }
        }

        /// <summary>
        /// Combines the members' positive playlist bitmasks with AND, starting from the first one;
        /// for example 6 and 3 give 2. An empty playlist string returns false and leaves
        /// PlaylistBitmask unchanged, unparsable or zero values are skipped, and if no value is
        /// positive the result is 0.
        /// </summary>
        public bool SetPlaylist()
        {
            uint playlist = 0;
            foreach (var team in mTeamInfo)
            {
                foreach (var m in team.Members)
                {
                    if (string.IsNullOrEmpty(m.Value.Playlist))
                        return false;
                    if (uint.TryParse(m.Value.Playlist, out var pl))
                    {
                        if (pl > 0) //  pl 0 means the member is not initialized
                        {
                            if (playlist == 0)
                                playlist = pl;
                            else
                                playlist &= pl;
                        }
                    }
                }
            }
            PlaylistBitmask = playlist;
            // Playlist is the base beacon's value and is stored as the decimal string of the
            // combined mask.
            Playlist = PlaylistBitmask.ToString();
            return true;
        }

        public void KickPlayer(string playerID)
        {
            // Only the host sends a kick; the result callback is ignored.
            if (IsHost)
            {
                var options = new KickMemberOptions { LobbyId = this.LobbyId, LocalUserId = MatchMakingHelper.LocalUserId, TargetUserId = MatchMakingHelper.GetProductUserIdFromString(playerID) };
                MatchMakingHelper.LobbyInterfaceHandle.KickMember(options, null, info => { });
            }
        }

        /// <summary>
        /// Searches the teams for the member and stops at the first match; a member in no team is
        /// left alone. Each changed attribute is written back into the team's dictionary so the
        /// stored entry holds it.
        /// </summary>
        private void UpdateLobbyMember(string memberId)
        {
            AutomatchLobbyMember playerInfo;
            var member_user_id = MatchMakingHelper.GetProductUserIdFromString(memberId);
            foreach (var team in mTeamInfo)
            {
                if (team.Members.TryGetValue(memberId, out playerInfo))
                {
                    bool bNeedUpdateMMR = false;
                    var mmrStr = MatchMakingHelper.GetLobbyMemberAttributeByKey(member_user_id, LobbyId, kMemberMMRKey);
                    if (mmrStr != null && int.TryParse(mmrStr, out int mmr) && playerInfo.MMR != mmr)
                    {
                        playerInfo.MMR = mmr;
                        team.Members[memberId] = playerInfo;
                        bNeedUpdateMMR = CalculateMMR(team.TeamID);
                    }

                    var playlistStr = MatchMakingHelper.GetLobbyMemberAttributeByKey(member_user_id, LobbyId, kMemberPlaylistKey);
                    if (playlistStr != null && !playerInfo.Playlist.Equals(playlistStr))
                    {
                        playerInfo.Playlist = playlistStr;
                        team.Members[memberId] = playerInfo;
                        // This result replaces the one from CalculateMMR, so whether team info is
                        // written depends on the last recalculation that ran.
                        bNeedUpdateMMR = SetPlaylist();
                    }

                    // Team info is published only when the last recalculation succeeded.
                    if (!bNeedUpdateMMR)
                        break;
                    WriteTeamInfo();

                    break;
                }
            }
        }

        /// <summary>
        /// Integer average of the members' MMR, for example 1400 and 1550 give 2950 / 2 = 1475; if
        /// any member still has -1, the method returns false and leaves the team's MMR unchanged.
        /// </summary>
        private bool CalculateMMR(int teamID)
        {
            var team = mTeamInfo[teamID];
            int mmr = 0;
            foreach (var m in team.Members)
            {
                if (m.Value.MMR == -1)
                    return false;
                mmr += m.Value.MMR;
            }
            mTeamInfo[teamID].MMR = mmr / team.Members.Count;
            return true;
        }

        /// <summary>
        /// Refreshes the base lobby data first so ReadTeamInfo reads the current team JSON.
        /// </summary>
        public void ReadLobbyInfo()
        {
            UpdateLocalLobbyData();
            ReadTeamInfo();
        }

        /// <summary>
        /// Returns the first team containing the player; when mTeamInfo is null or no team matches,
        /// the result is false with -1.
        /// </summary>
        public bool TryGetPlayerTeamID(string playerID, out int teamID)
        {
            if (mTeamInfo != null)
            {
                foreach (var team in mTeamInfo)
                {
                    if (team.Members.TryGetValue(playerID, out var playerInfo))
                    {
                        teamID = team.TeamID;
                        return true;
                    }
                }
                teamID = -1;
            }
            teamID = -1;
            return false;
        }

        /// <summary>
        /// The desired team is tried first, then the lowest-indexed team with room; -1 means no
        /// team had space. On success, UpdateLobbyMember pulls the player's attributes and
        /// WriteTeamInfo publishes the new layout.
        /// </summary>
        public int AssignPlayerToTeam(string playerID, int desiredTeamID = -1)
        {
            int assignedTeamId = -1;
            if (desiredTeamID != -1 && TryAssignPlayerToTeam(playerID, desiredTeamID))
            {
                assignedTeamId = desiredTeamID;
            }
            else
            {
                for (int i = 0; i < TeamCount; ++i)
                {
                    if (TryAssignPlayerToTeam(playerID, i))
                    {
                        assignedTeamId = i;
                        break;
                    }
                }
            }
            if (assignedTeamId != -1)
            {


                UpdateLobbyMember(playerID);
                WriteTeamInfo();
            }
            return assignedTeamId;
        }
        private bool TryAssignPlayerToTeam(string playerID, int teamID)
        {
            // Capacity is compared with MaxTeamSize from metadata, so an unset size of 0 admits
            // nobody.
            if (mTeamInfo[teamID].PlayerCount < MaxTeamSize)
            {
                var playerInfo = new AutomatchLobbyMember(playerID);
                playerInfo.ID = playerID;
                mTeamInfo[teamID].Members.Add(playerInfo.ID, playerInfo);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes the player from the first team that holds them, then recomputes the shared
        /// playlist and republishes the teams; team MMR averages are not recomputed here.
        /// </summary>
        public bool RemovePlayer(string playerID)
        {
            bool success = false;
            foreach (var team in mTeamInfo)
            {
                if (team.Members.Remove(playerID))
                {
                    success = true;
                    break;
                }
            }
            if (success)
            {
                SetPlaylist();
                WriteTeamInfo();
            }
            return success;
        }

        private void WriteTeamInfo()
        {
            // LocalTeamID is refreshed before serialising, so the host's own team assignment stays
            // current.
            if (TryGetPlayerTeamID(StrLocalMemberID, out int teamID))
            {
                LocalTeamID = teamID;
            }
            // The whole team array is written as one JSON item, which is what ReadTeamInfo
            // deserializes on non-hosts.
            SetMetaData(kTeamInfoKey, JsonMapper.ToJson(mTeamInfo));
        }

        private void ReadTeamInfo()
        {
            // The host keeps its own array as the source; only other members copy from metadata.
            if (!IsHost)
            {
                var json_str = GetMetaDataItem(kTeamInfoKey);
                // An empty or missing item leaves the current array and LocalTeamID unchanged;
                // LocalTeamID also keeps its old value when the local player is in no team.
                if (!string.IsNullOrEmpty(json_str))
                {
                    mTeamInfo = JsonMapper.ToObject<AutomatchTeamInfo[]>(json_str);
                    if (!string.IsNullOrEmpty(StrLocalMemberID) && TryGetPlayerTeamID(StrLocalMemberID, out int teamID))
                    {
                        LocalTeamID = teamID;
                    }
                }
            }
        }

        public int AssignPlayerToTeam(ulong playerID, int desiredTeamID)
        {
            return -1;
        }

        public bool RemovePlayer(ulong playerID)
        {
            return false;
        }

        public bool TryGetPlayerTeamID(ulong playerID, out int teamID)
        {
            teamID = -1;
            return false;
        }

        public bool TryGetTeamMembersCount(int teamID, out int membersCount)
        {
            membersCount = 0;
            return false;
        }

        public void PromoteNewHost(IMatchMakingHostService matchMaking, NetworkPlayerID newHostId)
        {
        }

        public void KickPlayer(ulong playerID)
        {
            return;
        }

        public void SendChatToAllPlayers(PlayerChatType chatType, string chatText)
        {
            // Only invokes the local OnLobbyChatMsged handlers with LocalPlayerID; no lobby call
            // is made here.
            if (OnLobbyChatMsged != null) OnLobbyChatMsged(LocalPlayerID, chatType, chatText);
        }
        public Dictionary<string, int> GetPlayerMMRsDic(ulong memberID)
        {
            return null;
        }
    }

}
