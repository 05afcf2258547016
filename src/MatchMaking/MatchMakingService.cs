/*
 * Serves EOS-backed matchmaking by returning task objects for automatch, lobby listing, joining,
 * creating or advertising, and host migration. Tasks receive createSession and destroySession
 * callbacks, which keep mActiveLobbies in step with the lobbies that exist. Update ticks every
 * tracked lobby unless SetInGameplay has set the gameplay flag. The game-mode search table is
 * built from the two bound services on the first Automatch and dropped by Stop. Several requests
 * return an UnimplementedTask or null.
 */
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Core.Pipeline;
using Carbon.Core.Services;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Carbon.Online.Profile;
using Carbon.Platform.Performance;
using Systems.Online.Epic.MatchMaking.Tasks;
using Systems.Online.Epic.Profile;
using System.Collections.Generic;
using System.Linq;
using Carbon.Simulation;
using Epic.OnlineServices.Auth;
using Systems.Online.Epic.Authentication;

namespace Systems.Online.Epic.MatchMaking
{
    internal class MatchMakingService : ServiceProxy, IMatchMakingClientService, IMatchMakingHostService, IUse<IAttributeDatabase>, IUse<ILevelMetadataService>
    {
        public INetworkService NetworkService { get; set; }
        public EpicProfileService ProfileService;
        public AuthenticationService AuthenticationService;
        /// <summary>
        /// Keyed by session Id. Entries are added by createSession and removed by destroySession or
        /// LeaveLobby.
        /// </summary>
        private readonly Dictionary<string, EpicGameLobby> mActiveLobbies;
        private bool mInGameplay;
        private AutomatchState mLocalAutomatchState;
        private EpicAutomatchLobby mAutomatchLobby;
        public event AutmatchStateMachineUpdateHandler OnAutmatchStateMachineUpdated;
        public event ReceiveFriendInviteHandler OnReceiveFriendInvited;
        public event OnLobbyDataChanged OnHostLobbyDataChanged;
        protected readonly object mLockObject = new object();
        public EpicOnlineMatchMakingHelper MatchMakingHelper { get; private set; }

        public AutomatchState LocalAutomatchState
        {
            get { return mLocalAutomatchState; }
        }

        public IAutomatchLobby AutomatchLobby
        {
            get { return mAutomatchLobby; }
        }

        public MatchMakingService(EpicRunner runner, EpicProfileService profileService, AuthenticationService authenticationService) : base(runner, "matchmaking")
        {
            mActiveLobbies = new Dictionary<string, EpicGameLobby>();
            this.ProfileService = profileService;
            this.AuthenticationService = authenticationService;

            MatchMakingHelper = new EpicOnlineMatchMakingHelper(runner, authenticationService);
            mInGameplay = false;
            OnReceiveFriendInvited?.Invoke(0ul, 0ul);
            OnHostLobbyDataChanged = null;
            OnHostLobbyDataChanged?.Invoke(0);
        }

        public void Update()
        {
            // While the gameplay flag is set, no lobby is ticked.
            if (mInGameplay)
            {
                return;
            }

            foreach (KeyValuePair<string, EpicGameLobby> kv in mActiveLobbies)
            {
                kv.Value.Update();
            }
        }

        public void Stop()
        {
            if (mGameModeSearchAttributes != null)
            {
                // Dropped rather than cleared, so the next automatch builds the table again and a
                // running one keeps its own.
                mGameModeSearchAttributes = null;
            }
        }

        public void NotifyReceiveFriendInvited()
        {
        }

        public IRequest<ILobbySession> Automatch(ILobbyBeacon automatchConfig, IEnumerable<KeyValuePair<Suid, int>> localMMRStats)
        {
            // The game mode table is built on the first automatch after start or Stop and needs both
            // bound services.
            InitializeGameModeSearchAttributes();
            return new AutomatchTask(NetworkService, MatchMakingHelper, automatchConfig, createSession, OnAutomatchStateMachineUpdate, mGameModeSearchAttributes, localMMRStats);
        }

        public IRequest<ILobbySession> FindLobby(int build, string playlistId, IEnumerable<LobbyFilter> lobbyFilters)
        {
            return new UnimplementedTask<ILobbySession>();
        }

        /// <summary>
        /// Builds the filters for a lobby search. A build filter is added only when build is
        /// non-zero and "lan.allow_incompatible" is false, and a playlist filter only when
        /// playlistId is non-empty. Three filters are always added: automatch state Idle, match
        /// type Match, and joinable "True". For example, build 0 with a null playlist gives exactly
        /// those three filters.
        /// </summary>
        public IRequest<IEnumerable<ILobbyBeacon>> ListLobbies(int build, string playlistId, IEnumerable<LobbyFilter> lobbyFilters, int pagedOffset, int pagedSize)
        {
            List<LobbyFilter> listInfos = new List<LobbyFilter>();
            if (build != 0 && !GlobalOptions.Raw.GetBool("lan.allow_incompatible", false))
            {
                LobbyFilter byBuildFilter = new LobbyFilter();
                byBuildFilter.FilterType = LobbyFilter.eFilterType.NUMERICAL_EQUALS;
                byBuildFilter.Key = EpicLobbyBeacon.kLobbyBuild;
                byBuildFilter.NumericValue = build;
                listInfos.Add(byBuildFilter);
            }

            if (!string.IsNullOrEmpty(playlistId))
            {
                LobbyFilter byPlaylistFilter = new LobbyFilter();
                byPlaylistFilter.FilterType = LobbyFilter.eFilterType.TEXT_EQUALS;
                byPlaylistFilter.Key = EpicLobbyBeacon.kLobbyPlaylist;
                byPlaylistFilter.StringValue = playlistId;
                listInfos.Add(byPlaylistFilter);
            }

            //Match匹配服务器时，只搜索匹配状态是空闲的房间
            LobbyFilter byMatchStateCodeFilter = new LobbyFilter();
            byMatchStateCodeFilter.FilterType = LobbyFilter.eFilterType.NUMERICAL_EQUALS;
            byMatchStateCodeFilter.Key = EpicLobbyBeacon.kAutomatchStateKey;
            byMatchStateCodeFilter.NumericValue = (int)AutomatchState.Idle;
            listInfos.Add(byMatchStateCodeFilter);

            LobbyFilter byMatchTypeFilter = new LobbyFilter();
            byMatchTypeFilter.FilterType = LobbyFilter.eFilterType.NUMERICAL_EQUALS;
            byMatchTypeFilter.Key = EpicLobbyBeacon.kMatchTypeKey;
            byMatchTypeFilter.NumericValue = (int)MatchType.Match;
            listInfos.Add(byMatchTypeFilter);

            LobbyFilter byJoinableFilter = new LobbyFilter();
            byJoinableFilter.FilterType = LobbyFilter.eFilterType.TEXT_EQUALS;
            byJoinableFilter.Key = EpicLobbyBeacon.kLobbyJoinable;
            // "True" here matches the text that SwitchLobbyPermissionLevel writes for joinable
            // lobbies.
            byJoinableFilter.StringValue = true.ToString();
            listInfos.Add(byJoinableFilter);


            return new LobbyListTask(MatchMakingHelper, pagedSize, listInfos);
        }

        public IRequest<ILobbySession> JoinLobby(ILobbyBeacon lobby)
        {
            return new JoinLobbyTask(NetworkService, MatchMakingHelper, lobby, createSession);
        }

        /// <summary>
        /// An untracked lobby id returns null rather than a request. A tracked lobby is removed
        /// before its Shutdown request is returned.
        /// </summary>
        public IRequest<EmptyResponse> LeaveLobby(string lobbyId)
        {
            EpicGameLobby session = null;
            if (!mActiveLobbies.TryGetValue(lobbyId, out session))
            {
                return null;
            }

            mActiveLobbies.Remove(lobbyId);
            return session.Shutdown(Runner);
        }

        public IRequest<ILobbySession> CreateLobby(ILobbyBeacon beacon)
        {
            return new AdvertiseLobbyTask(NetworkService, MatchMakingHelper, beacon, null, createSession, destroySession);
        }

        /// <summary>
        /// Tracks the new lobby and sets its OnLeave to destroySession, so a lobby that leaves
        /// removes itself from the table.
        /// </summary>
        void createSession(EpicGameLobby session)
        {
            mActiveLobbies[session.Id] = session;
            session.OnLeave = destroySession;
        }

        void destroySession(EpicGameLobby session)
        {
            mActiveLobbies.Remove(session.Id);
        }

        /// <summary>
        /// When an id is given and tracked, the existing session goes to the task. Otherwise the
        /// task receives null, the same as CreateLobby.
        /// </summary>
        public IRequest<ILobbySession> AdvertiseLobby(string lobbyId, ILobbyBeacon sessionBeacon)
        {
            EpicGameLobby session = null;
            if (!string.IsNullOrEmpty(lobbyId))
            {
                mActiveLobbies.TryGetValue(lobbyId, out session);
            }

            return new AdvertiseLobbyTask(NetworkService, MatchMakingHelper, sessionBeacon, session, createSession, destroySession);
        }

        public IRequest<IPlayerProfile> AuthenticatePlayer(string lobbyId, string token)
        {
            return new UnimplementedTask<IPlayerProfile>();
        }

        public IRequest<EmptyResponse> RemovePlayer(string lobbyId, string playerId)
        {
            return new UnimplementedTask<EmptyResponse>();
        }

        /// <summary>
        /// Handlers receive the old and the new state before the field is updated, and all of this
        /// runs under mLockObject. The lobby is replaced on every update.
        /// </summary>
        void OnAutomatchStateMachineUpdate(AutomatchState newAutomatchState, EpicAutomatchLobby automatchLobby)
        {
            lock (mLockObject)
            {
                if (OnAutmatchStateMachineUpdated != null)
                {
                    OnAutmatchStateMachineUpdated(mLocalAutomatchState, newAutomatchState);
                }

                mLocalAutomatchState = newAutomatchState;
                mAutomatchLobby = automatchLobby;
            }
        }

        /// Services
        IAttributeDatabase mAttributeDatabase;
        ILevelMetadataService mLevelMetadataService;

        void IUse<IAttributeDatabase>.Bind(IAttributeDatabase service)
        {
            mAttributeDatabase = service;
        }

        void IUse<IAttributeDatabase>.Unbind(IAttributeDatabase service)
        {
            mAttributeDatabase = null;
        }

        void IUse<ILevelMetadataService>.Bind(ILevelMetadataService service)
        {
            mLevelMetadataService = service;
        }

        void IUse<ILevelMetadataService>.Unbind(ILevelMetadataService service)
        {
            mLevelMetadataService = null;
        }

        IDictionary<GameModeSearchAttribute, Suid[]> mGameModeSearchAttributes;

        /// <summary>
        /// Built once and kept until Stop drops it. Each GameModeSearchAttribute maps to the array
        /// of level IDs from ListLevelsByGameModeSearch for its ID. Both mAttributeDatabase and
        /// mLevelMetadataService must be bound first.
        /// </summary>
        void InitializeGameModeSearchAttributes()
        {
            if (mGameModeSearchAttributes != null)
            {
                return;
            }

            mGameModeSearchAttributes = mAttributeDatabase
                .GetAll<GameModeSearchAttribute>(false)
                .ToDictionary(
                    search => search,
                    search => mLevelMetadataService.ListLevelsByGameModeSearch(search.ID).Select(level => level.ID).ToArray()
                );
        }

        public void SetInGameplay(bool inGameplay)
        {
            mInGameplay = inGameplay;
        }


        /// <summary>
        /// An id that is missing or untracked passes a null lobby to the migration task. Only the
        /// stay-in-lobby path returns a migration task.
        /// </summary>
        public IRequest<EmptyResponse> ChangeLobbyHost(string lobbyId, NetworkPlayerID newHostId, bool leaveLobby)
        {
            EpicGameLobby lobby = null;
            if (!string.IsNullOrEmpty(lobbyId))
            {
                mActiveLobbies.TryGetValue(lobbyId, out lobby);
            }
         
            if (!leaveLobby)
            {
                return new LobbyHostMigrationTask(MatchMakingHelper, lobby, newHostId, leaveLobby);
            }
            else
            {
                return new UnimplementedTask<EmptyResponse>();
            }
        }

        public bool IsInGamePlay()
        {
            return mInGameplay;
        }

        #region 与用户交互接口：邀请， 使用Steam覆盖层

        public IRequest<ILobbySession> InvitePlayer(string steamIDLobby)
        {
            return new UnimplementedTask<ILobbySession>();
        }

        public void RegisterInvitedEvent()
        {
        }

        public void UnRegisterInvitedEvent()
        {
        }
        #endregion

        #region 废弃接口
        /// <summary>
        /// Always reports true, whatever lobby id is passed.
        /// </summary>
        public bool GetLobbyJoinable(string steamLobbyID)
        {
            return true;
        }

        public IRequest<ILobbyBeacon> GetLobbyDetails(string steamLobbyID)
        {
            return null;
        }
        #endregion
    }
}
