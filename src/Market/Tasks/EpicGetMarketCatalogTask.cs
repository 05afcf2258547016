/*
 * Request for the market catalog. On Activate it moves directly to ResultSuccess without any Epic
 * call. This class never assigns mTaskResult, and EpicMarketService replaces a null result with an
 * empty catalog. FinalizeState maps mTaskError to the request Status in the same way as the other
 * Epic tasks.
 */
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Market;
using Carbon.Online.Market.Attributes;
using static Carbon.Core.Log;

namespace Systems.Online.Epic.Market.Tasks
{
    class EpicGetMarketCatalogTask : EpicTask<IMarketCatalog>
    {
        private readonly EpicRunner mRunner;
        private EpicMarketCatalog mMarketCatalog;

        private readonly IAttributeDatabase mAttributeDatabase;

        public EpicGetMarketCatalogTask(EpicRunner runner, IAttributeDatabase attributeDatabase) : base(null)
        {
            mRunner = runner;
            mAttributeDatabase = attributeDatabase;
            // Binding the handler in the constructor routes every state change, starting with
            // Enqueue, to this task.
            mEpicStateHandler = OnEpicStateChanged;
        }

        protected void OnEpicStateChanged(EpicTask<IMarketCatalog> task, eEpicState oldState, eEpicState newState)
        {
            switch (newState)
            {
                case eEpicState.Enqueue:
                    // Puts the task on the runner's queue; the later Activate state completes it.
                    mRunner.EnqueueTask(this);
                    break;

                case eEpicState.Activate:
                    EpicState = eEpicState.ResultSuccess;
                    break;

                case eEpicState.FinalizeState:
                    if (mTaskError != null)
                    {
                        Status = RequestStatus.Error;
                    }
                    else
                    {
                        Status = RequestStatus.Success;
                    }
                    break;
            }
        }
    }
}
