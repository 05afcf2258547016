/*
 * Searches for lobbies and returns them as beacons. Activate gets a search handle from the helper,
 * sized by the requested result count, turns each LobbyFilter into an equality or greater-than
 * string parameter, and starts the search. OnEpicLobbyList reads each result into an
 * EpicLobbyBeacon, sets Result and the result state, and releases the search handle in both
 * outcomes.
 */
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using System;
using System.Collections.Generic;

namespace Systems.Online.Epic.MatchMaking.Tasks
{
    class LobbyListTask : MatchMakingTask<IEnumerable<ILobbyBeacon>>
    {
        private readonly IEnumerable<LobbyFilter> mFilters = null;
        private readonly int mResultCount = 0;
        List<ILobbyBeacon> mLobbyBeacons = null;

        /// <summary>
        /// Replaced in Activate by the handle the helper hands back through its out parameter. The
        /// instance made in the constructor is not the one that gets searched.
        /// </summary>
        LobbySearch mLobbySearch = null;

        public LobbyListTask(EpicOnlineMatchMakingHelper matchmakingHelper, int resultCount,
            IEnumerable<LobbyFilter> filters) : base(matchmakingHelper)
        {
            mFilters = filters;
            mResultCount = resultCount;
            mLobbyBeacons = new List<ILobbyBeacon>();
            mLobbySearch = new LobbySearch();
        }

        protected override void OnEpicStateChanged(EpicTask<IEnumerable<ILobbyBeacon>> task, eEpicState oldState, eEpicState newState)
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
                    // A negative result count wraps to a large uint in this cast, because C# casts
                    // are unchecked by default.
                    MatchMakingHelper.GetLobbySearch((uint)mResultCount, out mLobbySearch);

                    //apply filters to lobby search
                    if (mFilters != null)
                    {
                        foreach(LobbyFilter filter in mFilters)
                        {
                            // Filter types not listed here add no parameter. Number and
                            // GreaterThan values are sent as the text produced by ToString.
                            switch (filter.FilterType)
                            {
                                case LobbyFilter.eFilterType.Empty:
                                    // Empty matches lobbies whose value for the key equals the
                                    // empty string.
                                    MatchMakingHelper.SetSearchStrParameter(mLobbySearch, filter.Key, String.Empty, ComparisonOp.Equal);
                                    break;
                                case LobbyFilter.eFilterType.String:
                                    MatchMakingHelper.SetSearchStrParameter(mLobbySearch, filter.Key, filter.StringValue, ComparisonOp.Equal);
                                    break;
                                case LobbyFilter.eFilterType.Number:
                                    MatchMakingHelper.SetSearchStrParameter(mLobbySearch, filter.Key, filter.NumericValue.ToString(), ComparisonOp.Equal);
                                    break;
                                case LobbyFilter.eFilterType.GreaterThan:
                                    // Only lobbies whose value is greater than the number are found.
                                    MatchMakingHelper.SetSearchStrParameter(mLobbySearch, filter.Key, filter.NumericValue.ToString(), ComparisonOp.GreaterThan);
                                    break;
                            }
                        }
                    }

                    MatchMakingHelper.SearchLobby(mLobbySearch, OnEpicLobbyList);
                    EpicState = eEpicState.PendingResult;
                }
                break;
                case eEpicState.FinalizeState:
                {
                    if (mTaskError != null)
                    {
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

        private void OnEpicLobbyList(LobbySearchFindCallbackInfo callbackInfo)
        {
            if (callbackInfo.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                // A fresh list is made on each callback, so results from an earlier search are not
                // kept.
                mLobbyBeacons = new List<ILobbyBeacon>();
                uint numResults = MatchMakingHelper.GetSearchResultsCount(mLobbySearch);
                for (uint i = 0; i < numResults; ++i)
                {
                    LobbyDetails outHandle = null;
                    LobbyDetailsInfo outInfo = null;

                    MatchMakingHelper.GetSearchLobbyIdByIndex(mLobbySearch, i, out outHandle, out outInfo);

                    // Results without details info are skipped, so the list can hold fewer beacons
                    // than numResults.
                    if (outInfo != null)
                    {
                        EpicLobbyBeacon lobbyBeacon = new EpicLobbyBeacon(MatchMakingHelper, outInfo.LobbyId);
                        lobbyBeacon.UpdateLocalLobbyAttributes(outHandle, outInfo);
                        mLobbyBeacons.Add(lobbyBeacon);
                    }
                }

                Result = mLobbyBeacons;
                EpicState = eEpicState.ResultSuccess;
            }
            else
            {
                OnMatchMakingError(callbackInfo.ResultCode);
                EpicState = eEpicState.ResultError;
            }
            // Released after the results were read, on success and on failure alike.
            MatchMakingHelper.ReleaseLobbySearch(mLobbySearch);
        }        
    }
}
