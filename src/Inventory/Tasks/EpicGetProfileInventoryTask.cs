/*
 * Request that returns the service's existing EpicProfileInventory after resetting it with Load.
 * It finishes during Activate without any Epic call, so the result is always the same object that
 * was passed in, now empty.
 */
using Carbon.Online;
using Carbon.Online.Inventory;
using Epic.OnlineServices;
using static Carbon.Core.Log;
using Epic.OnlineServices.Achievements;
using Carbon.Core;
using Carbon.Online.Market.Attributes;
using Carbon.Online.Market;

namespace Systems.Online.Epic.Inventory.Tasks
{
    class EpicGetProfileInventoryTask : EpicTask<IProfileInventory>
    {
        private readonly EpicRunner mRunner;
        private readonly EpicProfileInventory mProfileInventory;

        public EpicGetProfileInventoryTask(EpicRunner runner, EpicProfileInventory profileInventory) : base(null)
        {
            mRunner = runner;
            mProfileInventory = profileInventory;
            mEpicStateHandler = OnEpicStateChanged;
        }

        protected void OnEpicStateChanged(EpicTask<IProfileInventory> task, eEpicState oldState, eEpicState newState)
        {
            switch (newState)
            {
                case eEpicState.Enqueue:
                    // Puts the task on the runner's queue; Activate arrives later through the same
                    // handler.
                    mRunner.EnqueueTask(this);
                    break;

                case eEpicState.Activate:

                    // Load runs on the shared instance, so holders of the old reference also see
                    // the reset.
                    mProfileInventory.Load();
                    mTaskResult = mProfileInventory;
                    EpicState = eEpicState.ResultSuccess;

                    break;

                case eEpicState.FinalizeState:
                    // This class never sets mTaskError, so the status becomes Success unless the
                    // base class sets an error.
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
