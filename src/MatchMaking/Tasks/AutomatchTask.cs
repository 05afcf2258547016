/*
 * Runs one automatch request as an Epic lobby task. The constructor turns the comma-separated
 * playlist into a bitmask over the game-mode search attributes and finds the team sizes. For
 * competitive matches it also takes the ranking rules and the local player's MMR, and packs
 * everything into AutomatchStateData. On Activate it creates a public lobby; OnLobbyCreated then
 * configures the lobby and starts an AutomatchStateMachine, which Tick drives. The caller is told
 * of every state change, and the task succeeds only after a match was found and the machine goes
 * from all-players-ready back to Searching.
 */
using Carbon.Attributes;
using Carbon.Core.StateMachine;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Lobby;
using System;
using System.Collections.Generic;
using System.Linq;
using Systems.Online.Epic.MatchMaking.Statemachine;
using Systems.Online.Epic.Network;
using static Epic.OnlineServices.Lobby.AttributeData;
using static Epic.OnlineServices.Lobby.LobbyModificationAddMemberAttributeOptions;
using static Epic.OnlineServices.Lobby.LobbyModificationSetMemberAttributeOptions;

namespace Systems.Online.Epic.MatchMaking.Tasks
{
    class AutomatchTask : MatchMakingTask<ILobbySession>
    {
        /// <summary>
        /// Copied into mTaskTimeout by the constructor.
        /// </summary>
        private const float kAutomatchTaskTimeout = 300.0f;

        private ILobbyBeacon mAutoMatchConfig = null;
        private AutomatchStateMachine mAutomatchStateMachine = null;
        private EpicNetworkService mNetworkService = null;

        private Action<AutomatchState, EpicAutomatchLobby> mOnAutomatchStateChanged = null;
        private AutomatchStateData mAutomatchData = null;
        private Action<EpicGameLobby> mOnLobbyJoined = null;
        private uint mPlaylistBitmask = 0;
        private int mTeamCount = 0;
        private int mMaxTeamSizeForPlaylist = 0;
        /// <summary>
        /// -1 means no known MMR, both before the lookup and when no ranking stat matches.
        /// </summary>
        private int mPlayerMMR = -1;

        public AutomatchTask(INetworkService netService, EpicOnlineMatchMakingHelper matchmakingHelper,
            ILobbyBeacon automatchConfig, Action<EpicGameLobby> lobbyJoined,
            Action<AutomatchState, EpicAutomatchLobby> onAutomatchStateChanged,
            IDictionary<GameModeSearchAttribute, Suid[]> gameModeSearchAttributes, IEnumerable<KeyValuePair<Suid, int>> localPlayerMMRStats) : base(matchmakingHelper)
        {
            mTaskTimeout = kAutomatchTaskTimeout;
            mOnAutomatchStateChanged = onAutomatchStateChanged;
            mAutoMatchConfig = automatchConfig;
            mOnLobbyJoined = lobbyJoined;
            mNetworkService = netService as EpicNetworkService;
            MatchMakingRulesAttributes rules = null;

            //Parse playlist string
            string[] playlistIDs = mAutoMatchConfig.Playlist.Split(',');
            
            // The playlist IDs come from a split on commas only, so a space stays part of an ID:
            // "A, B" yields "A" and " B", and " B" will not match B.
            mPlaylistBitmask = 0;
            mTeamCount = 0;
            mMaxTeamSizeForPlaylist = 0;
            mPlayerMMR = -1;
            // Bit position of the current dictionary key. It advances for every key, matched or
            // not, so bit i stands for the i-th key in the dictionary's enumeration order.
            // Example: keys enumerated as A, B, C with the playlist "C,A" set bits 0 and 2, giving
            // a bitmask of 5. With more than 32 keys the shift count wraps, since C# uses only the
            // low five bits of a uint shift count.
            int matchIndex = 0;
            //Look up GameMode associated with the ID first
            foreach (GameModeSearchAttribute gmSearchAttr in gameModeSearchAttributes.Keys)
            {
                foreach (string playlistID in playlistIDs)
                {
                    if (gmSearchAttr.GameModeSearchID.Equals(playlistID))
                    {
                        //Set bitmask for playlist
                        mPlaylistBitmask |= 1u << matchIndex;

                        // TeamCount, and for competitive matches the rules and the MMR, come from
                        // the last matching key. The team size keeps the largest value seen.
                        mTeamCount = gmSearchAttr.TeamCount;
                        if (gmSearchAttr.TeamSize > mMaxTeamSizeForPlaylist)
                        {
                            mMaxTeamSizeForPlaylist = gmSearchAttr.TeamSize;
                        }

                        if (mAutoMatchConfig.MatchType == MatchType.Competitive)
                        {
                            MatchMakingRankingInfoAttribute rankingInfo = gmSearchAttr.RankingInfo;
                            rules = rankingInfo.ExpansionRules;

                            mPlayerMMR = GetMMRForGameMode(rankingInfo.RankingStat.ReferenceID, localPlayerMMRStats);
                        }

                        //Stop at the first matching playlist ID for this GameMode
                        break;
                    }
                }
                matchIndex = matchIndex + 1;
            }

            // The callbacks and search parameters are captured here. The state machine that uses
            // this data is built only in OnLobbyCreated.
            mAutomatchData = new AutomatchStateData(OnMatchFound, OnMatchmakingError, mPlaylistBitmask, mPlayerMMR, gameModeSearchAttributes, rules);
            mAutomatchStateMachine = null;
        }

        /// <summary>
        /// Returns the value of the first stat whose key equals the ranking stat ID, so any later
        /// duplicate of that key is ignored.
        /// </summary>
        private int GetMMRForGameMode(Suid rankingStatID, IEnumerable<KeyValuePair<Suid, int>> playerMMRStats)
        {
            foreach (KeyValuePair<Suid, int> stat in playerMMRStats)
            {
                if (rankingStatID == stat.Key)
                {
                    return stat.Value;
                }
            }
            //Default MMR to -1
            return -1;
        }

        protected override void OnEpicStateChanged(EpicTask<ILobbySession> task, eEpicState oldState, eEpicState newState)
        {
            switch (newState)
            {
                case eEpicState.Enqueue:
                {
                    mRunner.EnqueueTask(this);
                }
                break;
                case eEpicState.Activate:
                {
                    // Requests a publicly advertised lobby with presence and invites turned off,
                    // sized by the beacon's SlotsMaximum. The result arrives in OnLobbyCreated
                    // while the task waits in PendingResult.
                    CreateLobbyOptions createOptions = new CreateLobbyOptions()
                    {
                        LocalUserId = MatchMakingHelper.LocalUserId,
                        MaxLobbyMembers = (uint)mAutoMatchConfig.SlotsMaximum,
                        PermissionLevel = LobbyPermissionLevel.Publicadvertised,
                        PresenceEnabled = false,
                        AllowInvites = false,
                        BucketId = "AutomatchLobby"
                    };
                    MatchMakingHelper.LobbyInterfaceHandle.CreateLobby(createOptions, null, OnLobbyCreated);
                    EpicState = eEpicState.PendingResult;
                }
                break;
                case eEpicState.PendingResult:
                {
                    // A cancellation becomes an error only once the state machine exists, which is
                    // after lobby creation succeeded.
                    if (mAutomatchStateMachine != null && mTaskError == EpicError.CancelledErr)
                    {
                        EpicState = eEpicState.ResultError;
                    }
                }
                break;
                case eEpicState.Complete:
                {
                    // A task whose lobby was never created has no state machine to shut down.
                    if (mAutomatchStateMachine != null)
                    {
                        // Unsubscribing first keeps any transition raised during Shutdown from
                        // reaching OnStateTransition and the caller.
                        mAutomatchStateMachine.OnPostStateTransition -= OnStateTransition;
                        mAutomatchStateMachine.Shutdown();
                    }
                }
                break;
                case eEpicState.ResultTimeout:
                {
                    CleanupAfterError();
                }
                break;
                case eEpicState.FinalizeState:
                {
                    if (mTaskError != null)
                    {
                        CleanupAfterError();

                        Status = RequestStatus.Failed;
                    }
                    else
                    {
                        Status = RequestStatus.Success;
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Tells the caller the state is Searching with no lobby. Used on timeout and when the task
        /// finalizes with an error.
        /// </summary>
        private void CleanupAfterError()
        {
            mOnAutomatchStateChanged(AutomatchState.Searching, null);
        }

        /// <summary>
        /// Stores the initialized lobby as the task result and hands it to the caller. The task
        /// itself succeeds later, in OnStateTransition.
        /// </summary>
        private void OnMatchFound(EpicGameLobby foundLobby, int localTeamID)
        {
            foundLobby.Initialize(mNetworkService, localTeamID);

            mTaskResult = foundLobby;
            mOnLobbyJoined(foundLobby);
        }

        /// <summary>
        /// The state machine reports errors without a result code, so a fixed FeatureUnavailableErr
        /// is recorded.
        /// </summary>
        private void OnMatchmakingError()
        {
            mTaskError = EpicError.FeatureUnavailableErr;
            EpicState = eEpicState.ResultError;
        }

        public override bool Tick()
        {
            // When base.Tick returns true, the state machine is not ticked in that call and true
            // is passed on.
            if (base.Tick())
            {
                return true;
            }

            if (mAutomatchStateMachine != null)
            {
                mAutomatchStateMachine.Tick();
            }

            return false;
        }

        /// <summary>
        /// destAMState is used without a null check, so every destination state must be an
        /// AutomatchStateBase. The caller is told about each transition, including the one that
        /// completes the task.
        /// </summary>
        private void OnStateTransition(IState<AutomatchStateData> from, IState<AutomatchStateData> to)
        {
            AutomatchStateBase prevAMState = from as AutomatchStateBase;
            AutomatchStateBase destAMState = to as AutomatchStateBase;

            //Succeed once a lobby was found and the state machine goes from all players ready back to Searching
            if (prevAMState != null && mTaskResult != null &&
                prevAMState.AutomatchState == AutomatchState.ConnectedAllReady && destAMState.AutomatchState == AutomatchState.Searching)
            {
                EpicState = eEpicState.ResultSuccess;
            }

            mOnAutomatchStateChanged(destAMState.AutomatchState, destAMState.AutomatchLobby);
        }

        private void OnLobbyCreated(CreateLobbyCallbackInfo callbackInfo)
        {
            if (callbackInfo.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                // The lobby settings are written before the state machine is created and started
                // with this lobby.
                EpicAutomatchLobby AMLobby = new EpicAutomatchLobby(MatchMakingHelper, callbackInfo.LobbyId);

                AMLobby.Initialize(mAutoMatchConfig, mPlaylistBitmask, mPlayerMMR);
                AMLobby.MaxTeamSize = mMaxTeamSizeForPlaylist;
                AMLobby.SetMaxSearchSlots(mMaxTeamSizeForPlaylist);
                AMLobby.SetAutomatchCompletedStatus(false);
                AMLobby.SetTeamCount(mTeamCount);

                string userIDString = MatchMakingHelper.GetStringFromProductUserId(MatchMakingHelper.LocalUserId);
                // The local user is recorded as a pending transition before the machine starts in
                // PlayersTransitioningAutomatchState, headed for Searching.
                mAutomatchData.PendingPlayerTransitions.Add(userIDString, true);

                mAutomatchStateMachine = new AutomatchStateMachine(mAutomatchData);
                mAutomatchStateMachine.OnPostStateTransition += OnStateTransition;
                mAutomatchStateMachine.StartFSM(new PlayersTransitioningAutomatchState(AMLobby, AutomatchState.Searching));
            }
            else
            {
                // Records the Epic result code as the task error and moves the task to
                // ResultError.
                OnMatchMakingError(callbackInfo.ResultCode);
            }
        }
    }
}
