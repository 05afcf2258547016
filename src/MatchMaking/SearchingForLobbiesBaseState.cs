using Carbon.Core;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Systems.Online.MatchMaking;
using System;
using System.Collections.Generic;
using Q64Math = Carbon.Core.Numerics.Q64.Math;
using Real = Carbon.Core.Numerics.Q64.Real;

namespace Systems.Online.Epic.MatchMaking
{
    /// <summary>
    /// Abstract State for Automatch where the party is STILL looking for lobbies
    /// </summary>
    internal abstract class SearchingForLobbiesBaseState : AutomatchStateBase
    {
        #region Constants
        /// <summary>
        /// Max number of lobbies to return
        /// </summary>
        private const int kMaxResults = 50;
        #endregion

        #region Member Data
        /// <summary>
        /// cache list
        /// </summary>
        private List<IAutomatchLobby> mPotentialLobbiesBuffer = new();

        /// <summary>
        /// Cached playlist as bitmask for optimization
        /// </summary>
        private uint mCurrentPlaylistBitmask;

        /// <summary>
        /// The matchmaking rules to use
        /// </summary>
        private MatchMakingRulesAttributes mMatchmakingRules;

        /// <summary>
        /// Epic's LobbySearch
        /// </summary>
        private LobbySearch mLobbySearch;

        /// <summary>
        /// Have we requested for potential lobbies during the evaluation phase?
        /// </summary>
        private bool mRequestedPotentialLobbies;

        /// <summary>
        /// Which state are we evaluating current lobbies for?
        /// </summary>
        protected abstract LobbyEvaluationState EvaluationState { get; }
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        internal SearchingForLobbiesBaseState(EpicAutomatchLobby automatchLobby) : base(automatchLobby)
        {
            // Cache bitmask in constructor (only create this once)
            uint.TryParse(mAutomatchLobby.Playlist, out mCurrentPlaylistBitmask);
        }
        #endregion

        #region Overrides
        /// <summary>
        /// When the state is entered
        /// </summary>
        override protected void OnEnter()
        {
            // Base entry runs first so the shared state timers and data are set before this state
            // changes anything.
            base.OnEnter();

            // Reset group state
            mAutomatchLobby.JoinState = LobbyJoinableState.LoungeOnly;

            // The rules are cached on entry and stay fixed for the life of this state, so the
            // stage ranges below read one consistent set.
            mMatchmakingRules = CommonData.MatchMakingRules;

            // Determine whether to run MMR expansion events
            DetermineMMRExpansion();

            // Query server
            mRequestedPotentialLobbies = false;
        }

        /// <summary>
        /// Called when the state exits
        /// </summary>
        override protected void OnExit() { base.OnExit(); }

        /// <summary>
        /// Requests the lobby list once the evaluation time has passed
        /// </summary>
        override protected void OnTick()
        {
            base.OnTick();

            // Searching only starts once the evaluation time has passed, and the flag keeps it to
            // one request per entry; a new search needs a fresh entry into the state.
            if (RunTime > mEvaluatingTime && !mRequestedPotentialLobbies)
            {
                RequestLobbyList();

                mRequestedPotentialLobbies = true;
            }
        }
        #endregion

        #region Transitions
        /// <summary>
        /// Transitions to the waiting state when no lobby was found
        /// </summary>
        protected abstract void TransitionToWaitState();
        #endregion

        #region Lobby Search
        /// <summary>
        /// Request a list of lobbies from Epic masterserver
        /// </summary>
        private void RequestLobbyList()
        {
            // If no search handle can be created, nothing is requested and no callback fires, so
            // the state stays put until something else moves it.
            if (!mAutomatchLobby.MatchMakingHelper.GetLobbySearch(kMaxResults, out mLobbySearch))
            {
                return;
            }

            // Only return lobbies of the matching type
            mAutomatchLobby.MatchMakingHelper.SetSearchStrParameter(mLobbySearch, EpicLobbyBeacon.kMatchTypeKey, $"{(int)mAutomatchLobby.MatchType}", ComparisonOp.Equal);

            // The results arrive later through OnLobbyList, which reads them from the same
            // mLobbySearch handle.
            mAutomatchLobby.MatchMakingHelper.SearchLobby(mLobbySearch, OnLobbyList);
        }

        /// <summary>
        /// Callback raised from EOS server on calling to LobbySearch.GetSearchResult
        /// </summary>
        /// <param name="callbackInfo"></param>
        private void OnLobbyList(LobbySearchFindCallbackInfo callbackInfo)
        {
            // Any failed search counts as a matchmaking error rather than an empty result, so the
            // wait-and-retry path is not taken.
            if (callbackInfo.ResultCode != global::Epic.OnlineServices.Result.Success)
            {
                OnMatchmakingError();
                return;
            }

            // The buffer is cleared for every search, so zero results evaluate no lobby from an
            // earlier search.
            uint lobbyCount = mAutomatchLobby.MatchMakingHelper.GetSearchResultsCount(mLobbySearch);
            mPotentialLobbiesBuffer.Clear();
            if (lobbyCount > 0)
            {
                // Need to create EpicLobbyInfo for all possible Lobbies.
                for (uint i = 0; i < lobbyCount; ++i)
                {
                    LobbyDetails outHandle = null;
                    LobbyDetailsInfo outDetails = null;

                    mAutomatchLobby.MatchMakingHelper.GetSearchLobbyIdByIndex(mLobbySearch, i, out outHandle, out outDetails);

                    // The party's own lobby can come back in the search, so it is skipped to avoid
                    // migrating into itself.
                    if ((outDetails != null) && (outDetails.LobbyId != mAutomatchLobby.LobbyId))
                    {
                        var lobby = new EpicAutomatchLobby(mAutomatchLobby.MatchMakingHelper, outDetails.LobbyId);
                        lobby.UpdateLocalLobbyAttributes(outHandle, outDetails);
                        lobby.ReadLobbyInfo();
                        mPotentialLobbiesBuffer.Add(lobby);
                    }
                }
            }

            // Evaluate!
            EvaluateReturnedLobbies(mPotentialLobbiesBuffer);
        }
        #endregion

        #region Evaluation
        /// <summary>
        /// Evaluate the lobbies that were returned
        /// </summary>
        private void EvaluateReturnedLobbies(List<IAutomatchLobby> lobbies)
        {
            List<IAutomatchLobby> validLobbies = new(lobbies.Count);

            // Add to list if eligible.
            foreach (var lobby in lobbies)
            {
                // This first pass checks each lobby against the full slot maximum; the best-match
                // pass checks it again against the team size.
                if (LobbyEvaluationInfo.IsLobbyValid(new LobbyEvaluationInfo(lobby), EvaluationState, mCurrentPlaylistBitmask, mAutomatchLobby, mAutomatchLobby.SlotsMaximum) == LobbyEvaluationInfo.EvaluationResult.Success)
                {
                    validLobbies.Add(lobby);
                }
            }

            // The best match must be an EpicAutomatchLobby for its id to be used; otherwise the
            // party waits as if nothing was found.
            if ((validLobbies.Count != 0) && FindBestMatchedLobby(validLobbies) is EpicAutomatchLobby bestMatch)
            {
                MigrateToNewLobby(bestMatch.LobbyId);
            }
            else
            {
                TransitionToWaitState();
            }
        }

        /// <summary>
        /// Determines the best lobby to join based on the members in the lobby
        /// </summary>
        private IAutomatchLobby FindBestMatchedLobby(List<IAutomatchLobby> lobbies)
        {
            // An empty candidate marks that nothing has been accepted yet; its Lobby stays null
            // when every lobby is rejected.
            LobbyEvaluationInfo candidate = new(null);
            LobbyEvaluationState desiredState = EvaluationState;
            // The MMR values are declared outside the loop and filled by reference for each lobby
            // in turn.
            int myTeamMMR = 0, otherTeamMMR = 0;
            foreach (var lobby in lobbies)
            {
                LobbyEvaluationInfo info = new(lobby);

                if ((LobbyEvaluationInfo.IsLobbyValid(info, desiredState, mCurrentPlaylistBitmask, mAutomatchLobby, mAutomatchLobby.MaxTeamSize) != LobbyEvaluationInfo.EvaluationResult.Success))
                    continue;

                if (mAutomatchLobby.MatchType == MatchType.Ranked)
                {
                    if (LobbyEvaluationInfo.GetMMRRatings(info, desiredState, mAutomatchLobby.TeamInfo[mAutomatchLobby.LocalTeamID], ref myTeamMMR, ref otherTeamMMR) == false)
                        continue;

                    // The range is centred on our own team's MMR, so it moves with our rating
                    // rather than the opponent's.
                    int currentStageMinimumMMR = GetCurrentStageMinimumMMR(myTeamMMR);
                    int currentStageMaximumMMR = GetCurrentStageMaximumMMR(myTeamMMR);
                    // Not within MMR range then continue
                    if (otherTeamMMR < currentStageMinimumMMR || otherTeamMMR > currentStageMaximumMMR)
                        continue;

                    // Every accepted lobby gets its gap, the first one included, so later ones
                    // are compared against it.
                    info.MinMMRDiff = Math.Abs(myTeamMMR - otherTeamMMR);

                    // First time evaluating
                    if (candidate.Lobby == null)
                    {
                        candidate = info;
                    }
                    else // Evaluate the best match
                    {
                        if (LobbyEvaluationInfo.CompareRanked(info, candidate, desiredState, mCurrentPlaylistBitmask) == LobbyCompareResult.Success)
                        {
                            candidate = info;
                        }
                    }
                }
                else if (candidate.Lobby == null)    // First time evaluating
                {
                    candidate = info;
                }
                else
                {
                    // A lobby that fills both teams exactly ends the search at once, since no
                    // later lobby can do better; with team size 3 that means players plus our
                    // active slots equal 6.
                    if (info.PlayerCount + mAutomatchLobby.SlotsActive == (mAutomatchLobby.MaxTeamSize * 2))
                    {
                        candidate = info;
                        break;
                    }

                    if (LobbyEvaluationInfo.CompareUnranked(info, candidate, desiredState, mCurrentPlaylistBitmask) == LobbyCompareResult.Success)
                    {
                        candidate = info;
                    }
                }
            }

            // We couldn't find any suitable lobbies
            return candidate.Lobby;
        }

        /// <summary>
        /// Whether all ranked matchmaking stages have been used up
        /// </summary>
        private bool IsAggressiveStageSearching => mAutomatchLobby.CurrentAutomatchStage >= mMatchmakingRules.RankedMatchmakingStages.Length;

        /// <summary>
        /// Lowest opponent MMR accepted in the current stage
        /// </summary>
        private int GetCurrentStageMinimumMMR(int teamMMR)
        {
            // Once every stage is used up, the lower bound disappears and any opponent rating is
            // accepted.
            if (IsAggressiveStageSearching)
                return int.MinValue;

            MatchmakingStageAttributes stage = mMatchmakingRules.RankedMatchmakingStages[mAutomatchLobby.CurrentAutomatchStage];
            // The range is a percentage of our own MMR; for example 1000 MMR at 0.1 gives a delta
            // of 100, so the lowest accepted is 900.
            int rDelta = Real.IntValue(Q64Math.Round(Real.UnsafeFromFloat(teamMMR * stage.MMRRangePercentBelow)));
            // A negative MinRangeBelow turns the floor off; zero or more is used as a minimum
            // width for the range.
            if (stage.MinRangeBelow >= 0)
            {
                // if we have range set, compare and take the higher value
                rDelta = Q64Math.Max(stage.MinRangeBelow, rDelta);
            }


            // The result never goes below the rules' MinMMR, even for low-rated teams.
            return Q64Math.Max(teamMMR - rDelta, mMatchmakingRules.MinMMR);
        }

        /// <summary>
        /// Highest opponent MMR accepted in the current stage
        /// </summary>
        private int GetCurrentStageMaximumMMR(int teamMMR)
        {
            if (IsAggressiveStageSearching)
                return int.MaxValue;

            MatchmakingStageAttributes stage = mMatchmakingRules.RankedMatchmakingStages[mAutomatchLobby.CurrentAutomatchStage];
            // With 1000 MMR at 0.2 above, the delta is 200, so the highest accepted is 1200.
            int rDelta = Real.IntValue(Q64Math.Round(Real.UnsafeFromFloat(teamMMR * stage.MMRRangePercentAbove)));
            // Unlike the lower bound, a value of zero here leaves the percentage range alone.
            if (stage.MinRangeAbove > 0)
            {
                // if we have range set, compare and take the higher value
                rDelta = Q64Math.Max(stage.MinRangeAbove, rDelta);
            }

            return teamMMR + rDelta;
        }

        /// <summary>
        /// Time in seconds to stay in the current stage
        /// </summary>
        private float CurrentStageTimeSec
        {
            get
            {
                // With every stage used up, the stage time has no limit, so no further expansion
                // happens.
                return IsAggressiveStageSearching
                    ? float.MaxValue
                    : mMatchmakingRules.RankedMatchmakingStages[mAutomatchLobby.CurrentAutomatchStage].TimeInStage;
            }
        }

        /// <summary>
        /// Determines whether we should expand MMR searching
        /// </summary>
        private void DetermineMMRExpansion()
        {
            var commonData = CommonData;

            if (mAutomatchLobby.MatchType != MatchType.Ranked || IsAggressiveStageSearching == true)
                return;

            // A stage below zero means no stage has started yet, so the first entry moves to stage
            // 0. The clock counts in milliseconds, so it is divided by 1000 to get seconds.
            if (mAutomatchLobby.CurrentAutomatchStage < 0 || commonData.MMRExpandingClock.GetElapsedTimeSinceStart() / 1000 >= CurrentStageTimeSec)
            {
                // The clock restarts on every stage change so the next stage's time is counted
                // from now.
                commonData.MMRExpandingClock.StartClock();

                mAutomatchLobby.CurrentAutomatchStage++;

                var localTeamInfo = mAutomatchLobby.TeamInfo[mAutomatchLobby.LocalTeamID];

                var isAggressive = IsAggressiveStageSearching;

                // The bounds for an MMR of 0 are logged alongside the team's own so the fixed
                // minimum widths can be seen by themselves.
                DevLogger.LogInfo($"curr={mAutomatchLobby.CurrentAutomatchStage}, {GetCurrentStageMinimumMMR(0)} {GetCurrentStageMaximumMMR(0)}" +
                    $"localMMR={localTeamInfo.MMR}, min={GetCurrentStageMinimumMMR(localTeamInfo.MMR)}, max={GetCurrentStageMaximumMMR(localTeamInfo.MMR)}, aggressive={isAggressive}");
            }
        }
        #endregion

        #region Lobby Migration
        /// <summary>
        /// Attemps to migrate to a new lobby if possible
        /// </summary>
        private void MigrateToNewLobby(string foundLobbyId)
        {
            // A lobby with no id is ignored, and the state stays as it is.
            if (!string.IsNullOrEmpty(foundLobbyId))
            {
                TransitionTo(new MigratingAutomatchState(mAutomatchLobby, foundLobbyId));
            }
        }
        #endregion
    }
}
