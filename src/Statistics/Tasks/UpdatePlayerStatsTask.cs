/*
 * Sends the player's integer statistics to the Epic stats service in one ingest call. The
 * constructor merges the given stats into one entry per online stat name, and the runner then
 * drives the task through its states. On activation it checks that there is something to send and
 * whether the product user ID is ready. On pending result it polls for that ID or dispatches the
 * ingest. The completion callback sets success or error, and finalization reports the outcome
 * through the supplied callback before setting the request status.
 */
using System.Collections.Generic;

using Epic.OnlineServices;
using Epic.OnlineServices.Stats;

using Carbon.Online;
using Carbon.Online.Statistics;
namespace Systems.Online.Epic.Statistics.Tasks
{
    internal class UpdatePlayerStatsTask : EpicTask<EmptyResponse>
    {
        readonly EpicRunner mRunner;
        readonly Authentication.AuthenticationService mAuthService;
        System.Action<bool> mNotifyPlayerStatisticUpdate;
        Dictionary<string, IngestData> mIngestStatsDict;
        /// <summary>
        /// The sub-step run on PendingResult; it becomes None once the ingest has been dispatched,
        /// so later updates send nothing more.
        /// </summary>
        eSubTask mCurTask;
        private enum eSubTask
        {
            None = 0,
            PollForUsrId,
            IngestStats,
        }
        public UpdatePlayerStatsTask(EpicRunner runner, Authentication.AuthenticationService authService, IEnumerable<IStatistic> gameUpdateStats, Dictionary<string, string> statOnlineNameLookup, System.Action<bool> onStatIngestComplete)
            : base(null)
        {
            mRunner = runner;
            mAuthService = authService;
            mEpicStateHandler = OnEpicStateChanged;
            mNotifyPlayerStatisticUpdate = onStatIngestComplete;
            mIngestStatsDict = new Dictionary<string, IngestData>();
            foreach (var stat in gameUpdateStats)
            {
                string epicStatName;
                // Stats with no entry in the lookup use their own ID as the online name.
                if (!statOnlineNameLookup.TryGetValue(stat.Id, out epicStatName))
                    epicStatName = stat.Id;
                var intStat = stat as IIntegerStatistic;
                IngestData statEntry;
                if(mIngestStatsDict.TryGetValue(epicStatName, out statEntry))
                {
                    // Stats that map to one name are summed: two non-replacement stats with values
                    // 3 and 4 for the same name give an ingest amount of 7.
                    mIngestStatsDict[epicStatName].IngestAmount += ((IIntegerStatistic)stat).Value;
                }
                else
                {
                    int curVal = 0;
                    // For replacement stats the stored value is added to the new one, so stored 12
                    // and value 5 ingest 17; a stored value that cannot be read counts as 0.
                    if (intStat.Usage == StatisticUsageType.Replacement)
                        GetCurrentStatValue(epicStatName, out curVal);

                    statEntry = new IngestData
                    {
                        StatName = epicStatName,
                        IngestAmount = intStat.Value + curVal
                    };
                    mIngestStatsDict.Add(epicStatName, statEntry);
                }
            }
            mCurTask = eSubTask.None;
        }

        /// <summary>
        /// Reads the named stat for the authenticated product user from the stats interface; when
        /// the copy fails it returns false with oVal 0.
        /// </summary>
        public bool GetCurrentStatValue(string statId, out int oVal)
        {
            oVal = 0;
            var copyStatOpt = new CopyStatByNameOptions()
            {
                TargetUserId = mAuthService.productUserId,
                Name = statId
            };

            Stat stat;
            if (mRunner.Platform.GetStatsInterface().CopyStatByName(copyStatOpt, out stat) != global::Epic.OnlineServices.Result.Success)
                return false;

            oVal = stat.Value;
            return true;
        }

        protected void OnEpicStateChanged(EpicTask<EmptyResponse> task, eEpicState prevState, eEpicState curState)
        {
            switch (curState)
            {
                case eEpicState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;
                case eEpicState.Activate:
                    Activate();
                    break;
                case eEpicState.PendingResult:
                    Update();
                    break;
                case eEpicState.ResultTimeout:
                    // Only records the error; that error makes Finalize report failure.
                    mTaskError = EpicError.TimeOutErr;
                    break;
                case eEpicState.FinalizeState:
                    Finalize();
                    break;
            }
        }

        private void Activate()
        {
            // An empty stat list ends the task in error without calling the service.
            if (mIngestStatsDict.Count == 0)
            {
                this.mTaskError = new EpicError { Message = "Empyt Update List", Reason = ErrorReason.Unknown };
                this.EpicState = eEpicState.ResultError;
                return;
            }
            // If the product user ID is already valid, ingestion starts on the next update;
            // otherwise updates keep polling for it.
            this.mCurTask = this.PollForUserID() ? eSubTask.IngestStats : eSubTask.PollForUsrId;
            this.EpicState = eEpicState.PendingResult;
        }

        private void Update()
        {
            switch (this.mCurTask)
            {
                case eSubTask.PollForUsrId:
                    if (this.PollForUserID())
                        this.mCurTask = eSubTask.IngestStats;
                    break;
                case eSubTask.IngestStats:
                    {
                        var statsInterface = mRunner.Platform.GetStatsInterface();

                        var ingestOpt = new IngestStatOptions()
                        {
                            LocalUserId = mAuthService.productUserId,
                            TargetUserId = mAuthService.productUserId
                        };

                        var ingestData = new Queue<IngestData>();
                        foreach (var kvp in mIngestStatsDict)
                        {
                            ingestData.Enqueue(kvp.Value);
                        }
                        // Every merged entry goes out in a single call, in dictionary enumeration
                        // order.
                        ingestOpt.Stats = ingestData.ToArray();

                        statsInterface.IngestStat(ingestOpt, null, OnIngestStatCompleteCallback);
                        // Cleared right after dispatch, so further updates while waiting for the
                        // callback do not ingest again.
                        this.mCurTask = eSubTask.None;
                    }
                    break;
            }
        }

        private void OnIngestStatCompleteCallback(IngestStatCompleteCallbackInfo data)
        {
            if (data.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                this.EpicState = eEpicState.ResultSuccess;
                return;
            }
            // Any non-success result code becomes the error message.
            this.mTaskError = new EpicError { Message = data.ResultCode.ToString(), Reason = ErrorReason.Other };
            this.EpicState = eEpicState.ResultError;
        }

        private void Finalize()
        {
            if (mTaskError != null)
            {
                // The callback gets false on any recorded error, a timeout included, and true
                // otherwise.
                mNotifyPlayerStatisticUpdate(false);
                this.Status = RequestStatus.Error;
                return;
            }

            mNotifyPlayerStatisticUpdate(true);
            this.Status = RequestStatus.Complete;
        }


        private bool PollForUserID()
        {
            // The ID is ready only when it exists and reports itself valid.
            return this.mAuthService.productUserId != null && this.mAuthService.productUserId.IsValid();
        }
    }
}
