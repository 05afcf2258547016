/*
 * A request that reports installed UGC items without calling EOS. Once executed, it queues itself
 * with the runner; on activation it sets its result and jumps straight to ResultSuccess. Because
 * it never reaches PendingResult, the runner finishes it in the same sweep. The next Update moves
 * it to FinalizeState, where Status becomes Completed or Failed.
 */
using Carbon.Online;
using Carbon.Online.UGC;
using System.Collections.Generic;

namespace Systems.Online.Epic.UGC.Tasks
{
    internal class RetrieveInstalledItemsTask : EpicTask<IEnumerable<UGCItemInfo>>
    {
        private readonly EpicRunner mRunner;
        private readonly Dictionary<ulong, UGCItemInfo> mQueryResultItems;

        /// <summary>
        /// The handler is assigned in the body because an instance method cannot be passed to the
        /// base constructor.
        /// </summary>
        public RetrieveInstalledItemsTask(EpicRunner runner) : base(null)
        {
            mRunner = runner;
            mEpicStateHandler = OnEpicStateChanged;
            mQueryResultItems = new Dictionary<ulong, UGCItemInfo>();
        }

        protected void OnEpicStateChanged(EpicTask<IEnumerable<UGCItemInfo>> task, EpicTask.eEpicState oldState, EpicTask.eEpicState newState)
        {
            switch (newState)
            {
                case EpicTask.eEpicState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;
                case EpicTask.eEpicState.Activate:
                    // The result is the dictionary's live Values view, not a copy.
                    this.mTaskResult = mQueryResultItems.Values;
                    EpicState = EpicTask.eEpicState.ResultSuccess;
                    break;
                case EpicTask.eEpicState.FinalizeState:
                    // An error here comes from a timeout, Terminate or OnError.
                    if (mTaskError != null)
                    {
                        Status = RequestStatus.Failed;
                    }
                    else
                    {
                        Status = RequestStatus.Completed;
                    }
                    break;
                case EpicTask.eEpicState.Complete:
                    break;
            }
        }
    }
}
