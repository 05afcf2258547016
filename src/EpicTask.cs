using Carbon.Online;
using Carbon.Core;

namespace Systems.Online.Epic
{
    // The runner calls Tick () for different states, and those tick calls end up calling our overridden Tick here
    internal abstract class EpicTask
    {
        private eEpicState mEpicState;
        protected float mTaskTimeout;
        public float TaskTimeout
        {
            get
            {
                return mTaskTimeout;
            }
        }

        public object ApplicationData;

        public eEpicState EpicState
        {
            get
            {
                return mEpicState;
            }
            set
            {
                // Setting the same state again does nothing, so a handler can assign its current
                // state without re-entering itself.
                if (mEpicState != value)
                {
                    eEpicState oldState = mEpicState;
                    mEpicState = value;
                    this.OnStateTransition(oldState, mEpicState);
                }
            }
        }

        protected EpicTask()
        {

        }

        // The enum describes the lifetime of a runner/epic task, from Enqueue to Executing. If they time out, finish, or fail an Epic event, we finish the task
        public enum eEpicState
        {
            Inactive,
            Enqueue,        // waiting in the awaiting queue
            Activate,       // starting, teeing up the last bits of the command
            PendingResult,  // waiting on the eos callback to run
            ResultTimeout,  // our operation has timed out
            ResultSuccess,  // eos returned success, the result object will be populated
            ResultError,    // eos returned an error, an error object is populated
            Complete,       // we have finished and we're waiting to be processed on the main thread
            FinalizeState,  // we're on the main thread and finishing up the task (running the task callbacks)
        }

        /// <summary>
        /// Called synchronously inside the EpicState setter, so a handler that sets EpicState
        /// recurses.
        /// </summary>
        protected abstract void OnStateTransition(eEpicState from, eEpicState to);

        // Runs once per update
        public abstract bool Tick();
    }
}
