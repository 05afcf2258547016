/*
 * Fetches the local player's statistics from Epic as a task that the runner drives through state
 * changes. Activation creates an empty EpicPlayerStatistics, then the task waits until the
 * authentication service holds a valid product user ID. The next pending step issues one
 * QueryStats call for that user, and the call's callback moves the task to success or error.
 * Finalize then passes the statistics object and the outcome to the service's callback, which
 * fills the object through Load, and sets Status afterwards.
 */
using Systems.Online.Epic;
using Epic.OnlineServices;
using static Systems.Online.Epic.EpicTask;
using Carbon.Online.Statistics;
using System.Collections.Generic;
using System;
using Epic.OnlineServices.Leaderboards;
using Epic.OnlineServices.Stats;
using QueryStatsOptions = Epic.OnlineServices.Stats.QueryStatsOptions;
using Carbon.Core;
using Carbon.Online;

namespace Systems.Online.Epic.Statistics.Tasks
{
    internal class GetPlayerStatsTask : EpicTask<IPlayerStatistics>
    {
        private EpicPlayerStatistics mStatistics;
        private readonly EpicRunner mRunner;
        private readonly Authentication.AuthenticationService mAuthService;
        private readonly IEnumerable<StatisticAttribute> mStatisticAttributes;
        private readonly Action<EpicPlayerStatistics, bool> mOnEpicStatsRetrieved;
        /// <summary>
        /// Sub-steps inside PendingResult: wait for the user ID, send the query once, then None,
        /// where later pending passes do nothing.
        /// </summary>
        enum eSubTask
        {
            None,
            PollForUsrId,
            QueryBackEnd
        }
        private eSubTask mCurTask;

        public GetPlayerStatsTask(EpicRunner runner, Authentication.AuthenticationService authService, IEnumerable<StatisticAttribute> statisticAttributes, Action<EpicPlayerStatistics, bool> onStatsRetrieved) : base(null)
        {
            mRunner = runner;
            mEpicStateHandler = OnEpicStateChanged;
            mStatisticAttributes = statisticAttributes;
            mOnEpicStatsRetrieved = onStatsRetrieved;
            mCurTask = eSubTask.None;
            mAuthService = authService;
        }

        protected void OnEpicStateChanged(EpicTask<IPlayerStatistics> task, eEpicState prevState, eEpicState curState)
        {
            switch (curState)
            {
                case eEpicState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;
                case eEpicState.Activate:
                    mStatistics = new EpicPlayerStatistics(mStatisticAttributes, mRunner.Platform);
                    // Polling is skipped when the user ID is already valid at activation.
                    mCurTask = PollForUserID() ? eSubTask.QueryBackEnd : eSubTask.PollForUsrId;
                    EpicState = eEpicState.PendingResult;
                    break;
                case eEpicState.PendingResult:
                    Update();
                    break;
                case eEpicState.FinalizeState:
                    Finalize();
                    break;
            }
        }

        private bool PollForUserID()
        {
            var epicId = mAuthService.productUserId;
            // A non-null ID is not enough; it must also pass the SDK's IsValid check.
            return epicId != null && epicId.IsValid();
        }

        private void Update()
        {
            switch (mCurTask)
            {
                case eSubTask.PollForUsrId:
                    if (PollForUserID())
                    {
                        mCurTask = eSubTask.QueryBackEnd;
                    }
                    break;
                case eSubTask.QueryBackEnd:
                    {
                        var statIface = mRunner.Platform.GetStatsInterface();
                        var queryOptions = new QueryStatsOptions()
                        {
                            LocalUserId = mAuthService.productUserId,
                            TargetUserId = mAuthService.productUserId
                        };
                        // Client data is null, and the outcome arrives only through the callback,
                        // which sets the task state.
                        statIface.QueryStats(queryOptions, null, OnQueryStatsCompleteCallback);


                        // The result is the same object that is still unloaded here; Load fills it
                        // from the completion callback during Finalize.
                        mTaskResult = mStatistics;
                        // Moving to None stops later pending passes from sending the query again.
                        mCurTask = eSubTask.None;
                        break;
                    }
            }
        }

        private void OnQueryStatsCompleteCallback(OnQueryStatsCompleteCallbackInfo data)
        {
            if (data.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                EpicState = eEpicState.ResultSuccess;
            }
            else
            {
                // The SDK result code is passed on as an int.
                OnError((int)data.ResultCode);
            }
        }

        /// <summary>
        /// The callback runs before Status is set, so when the service loads the statistics, they
        /// are already loaded when the request reports its outcome.
        /// </summary>
        private void Finalize()
        {
            if (mTaskError != null)
            {
                mOnEpicStatsRetrieved(mStatistics, false);
                Status = RequestStatus.Error;
            }
            else
            {
                mOnEpicStatsRetrieved(mStatistics, true);
                Status = RequestStatus.Success;
            }
        }
    }
}
