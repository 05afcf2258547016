// Stand-in for the Carbon engine's matchmaking interfaces (services, lobbies, beacons, members): written from their implementers and callers.
using System.Collections.Generic;
using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online.Profile;

namespace Carbon.Online.MatchMaking
{
    public interface ILobbyBeacon
    {
        string Id { get; }
        string Name { get; }
        int Build { get; }
        LobbyJoinableState JoinState { get; set; }
        string Playlist { get; set; }
        int SlotsActive { get; }
        int SlotsMaximum { get; set; }
        string RankingStat { get; }
        IEnumerable<KeyValuePair<string, string>> KeyValues { get; }
        Suid SelectedMapID { get; set; }
        AutomatchState AutomatchState { get; set; }
        NetworkPlayerID HostPlayerID { get; }
        string HostPlayerName { get; }
        bool IsHost { get; }
        MatchType MatchType { get; }
    }

    public interface ILobbyMember
    {
        string Id { get; }
        NetworkPlayerID MemberNetworkID { get; }
        string DisplayName { get; }
        bool DisplayNameUpdated { get; }
        int TeamID { get; set; }
        IPlayerAvatar Avatar { get; }
        IEnumerable<KeyValuePair<string, string>> MetaData { get; }
        void Update();
        void SetAutomatchInfo(AutomatchLobbyMember automatchLobbyMember, int teamID);
    }

    public interface ILobbySession : IPlayerGroupProxy
    {
        string LobbyID { get; }
        string Id { get; }
        string Name { get; }
        string Playlist { get; set; }
        int Build { get; }
        LobbyJoinableState JoinState { get; set; }
        AutomatchState AutomatchState { get; set; }
        int SlotsActive { get; }
        int SlotsMaximum { get; }
        MatchType MatchType { get; }
        string RankingStat { get; }
        IEnumerable<KeyValuePair<string, string>> KeyValues { get; }
        string Ticket { get; }
        IEnumerable<ILobbyMember> Members { get; }
        Suid SelectedMapID { get; }
        bool IsHost { get; }
        NetworkPlayerID HostPlayerID { get; }
        string HostPlayerName { get; }
        void Initialize(INetworkService netService, int teamID = -1);
        void Update();
        void InitializeFromBeacon(ILobbyBeacon beacon);
        void Cleanup();
        void SetMapID(Suid mapID);
        void SetSlotMax(int slotMax);
        void SetMetaData(string key, string value);
        void SetLobbyConfigMetaData(string key, string value);
        void SetGameLobbyCreated();
        bool TryGetMember(string id, out ILobbyMember member);
        void HostMigrated(NetworkPlayerID newHost);
    }

    public interface IAutomatchLobby : ILobbyBeacon
    {
        event AutomacthPlayerInfoChangedHandler OnAutomacthPlayerInfoChanged;
        event AutomatchLobbyStartHandler OnAutomatchStart;
        event PlayerLeaveLobbyHandler OnPlayerLeaveLobby;
        event PlayerGroupPlayerChatHandler OnLobbyChatMsged;
        event OnPlayerMigratingFailedHandler OnPlayerMigratingFailed;
        event OnLobbyDataChanged OnLobbyDataChanged;
        event LocalPlayerLeaveLobbyHandler OnLocalPlayerLeaveLobby;
        event PlayerJoinLobbyHandler OnPlayerJoinLobby;
        event OnLobbyHostMigrated OnLobbyHostMigrated;
        event OnLobbyMemberJoined OnLobbyMemberJoined;
        event OnLobbyMemberLeft OnLobbyMemberLeft;

        string LobbyId { get; }
        string MigrationLobbyId { get; set; }
        int MaxTeamSize { get; set; }
        int LocalTeamID { get; }
        int TeamCount { get; }
        string GameModeID { get; }
        int NumInvitationsFilled { get; set; }
        int NumPlayersMaxInLobbyAtOnce { get; set; }
        List<string> PlayersIDsInLobbyEver { get; set; }
        int NumEmptyTeams { get; }
        int NumTeamsOccupied { get; }
        int CurrentAutomatchStage { get; set; }
        bool AllPlayersIntialized { get; }
        int LocalTeamMemberCountWhenMatching { get; set; }
        bool AutomatchCompleted { get; set; }
        uint PlaylistBitmask { get; }
        AutomatchTeamInfo[] TeamInfo { get; }
        string StrLocalMemberID { get; }
        object SharedLobbyData { get; }
        NetworkPlayerID LocalPlayerID { get; }

        void Initialize(ILobbyBeacon configBeacon, uint localPlaylistBitmask, int automatchMMR);
        void InitializeFromBeacon(ILobbyBeacon beacon);
        void Update();
        void UpdateLobbyAttributes();
        void UpdateLocalLobbyData();
        void ReadLobbyInfo();
        bool CheckLobbyJoinable();
        void SetMetaData(string key, string value);
        string GetMetaDataItem(string key);
        void SetHostPlayerName(string hostName);
        void SetTeamCount(int teamCount);
        bool IsTeamFull(int teamID);
        bool AllTeamsFull();
        bool TeamNeedFilling(out int teamID);
        int GetPlayerHighestMMRByName(string name);
        void SetMaxSearchSlots(int maxSlots);
        void SetAutomatchCompletedStatus(bool completed);
        bool SetPlaylist();
        void LeaveOnlyRemoveNotify();
        void Leave();
        int AssignPlayerToTeam(string playerID, int desiredTeamID = -1);
        int AssignPlayerToTeam(ulong playerID, int desiredTeamID);
        bool RemovePlayer(string playerID);
        bool RemovePlayer(ulong playerID);
        bool TryGetPlayerTeamID(string playerID, out int teamID);
        bool TryGetPlayerTeamID(ulong playerID, out int teamID);
        bool TryGetTeamMembersCount(int teamID, out int membersCount);
        void KickPlayer(string playerID);
        void KickPlayer(ulong playerID);
        void PromoteNewHost(IMatchMakingHostService matchMaking, NetworkPlayerID newHostId);
        void SendChatToAllPlayers(PlayerChatType chatType, string chatText);
        Dictionary<string, int> GetPlayerMMRsDic(ulong memberID);
    }

    public interface IMatchMakingClientService
    {
        event AutmatchStateMachineUpdateHandler OnAutmatchStateMachineUpdated;
        event ReceiveFriendInviteHandler OnReceiveFriendInvited;

        INetworkService NetworkService { get; set; }
        AutomatchState LocalAutomatchState { get; }
        IAutomatchLobby AutomatchLobby { get; }

        void Update();
        void Stop();
        void NotifyReceiveFriendInvited();
        IRequest<ILobbySession> Automatch(ILobbyBeacon automatchConfig, IEnumerable<KeyValuePair<Suid, int>> localMMRStats);
        IRequest<ILobbySession> FindLobby(int build, string playlistId, IEnumerable<LobbyFilter> lobbyFilters);
        IRequest<IEnumerable<ILobbyBeacon>> ListLobbies(int build, string playlistId, IEnumerable<LobbyFilter> lobbyFilters, int pagedOffset, int pagedSize);
        IRequest<ILobbySession> JoinLobby(ILobbyBeacon lobby);
        IRequest<EmptyResponse> LeaveLobby(string lobbyId);
        IRequest<ILobbySession> CreateLobby(ILobbyBeacon beacon);
        IRequest<ILobbySession> InvitePlayer(string steamIDLobby);
        void SetInGameplay(bool inGameplay);
        bool IsInGamePlay();
        void RegisterInvitedEvent();
        void UnRegisterInvitedEvent();
        bool GetLobbyJoinable(string steamLobbyID);
        IRequest<ILobbyBeacon> GetLobbyDetails(string steamLobbyID);
    }

    public interface IMatchMakingHostService
    {
        event OnLobbyDataChanged OnHostLobbyDataChanged;

        IRequest<ILobbySession> AdvertiseLobby(string lobbyId, ILobbyBeacon sessionBeacon);
        IRequest<IPlayerProfile> AuthenticatePlayer(string lobbyId, string token);
        IRequest<EmptyResponse> RemovePlayer(string lobbyId, string playerId);
        IRequest<EmptyResponse> ChangeLobbyHost(string lobbyId, NetworkPlayerID newHostId, bool leaveLobby);
        IRequest<ILobbySession> CreateLobby(ILobbyBeacon beacon);
    }
}
