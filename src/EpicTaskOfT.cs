using Carbon.Online;
using System;
using Carbon.Core;
using Epic.OnlineServices;

namespace Systems.Online.Epic
{
    // The runner calls Tick () for different states, and those tick calls end up calling our overridden Tick here
    internal class EpicTask<TGameResp> : EpicTask, IRequest<TGameResp>
    {
        protected Action<EpicTask<TGameResp>, eEpicState, eEpicState> mEpicStateHandler;

        protected event RequestStatusChanged mStatusChanged;

        protected TGameResp mTaskResult;
        protected RequestStatus mTaskState;
        protected IRequestError mTaskError;

        private const float kDefaultTaskTimeout = 90.0f;

        public RequestStatus Status
        {
            get
            {
                return mTaskState;
            }
            set
            {
                if (value != mTaskState)
                {
                    mTaskState = value;

                    // Listeners are only notified on a real change of status.
                    if (mStatusChanged != null)
                    {
                        mStatusChanged(this, mTaskState);
                    }
                }
            }
        }

        public TGameResp Result
        {
            get
            {
                return mTaskResult;
            }
            set
            {
                mTaskResult = value;
            }
        }

        public IRequestError Error
        {
            get { return mTaskError; }
            set { mTaskError = value; }
        }

        event RequestStatusChanged IRequest.StateChanged
        {
            add
            {
                mStatusChanged += value;
            }
            remove
            {
                mStatusChanged -= value;
            }
        }

        public EpicTask(Action<EpicTask<TGameResp>, eEpicState, eEpicState> stateHandler)
        {
            mEpicStateHandler = stateHandler;
            mTaskState = RequestStatus.Created;
            mTaskTimeout = kDefaultTaskTimeout;
        }

        public virtual bool Execute()
        {
            // A request can only be executed once. Later calls return false.
            if (mTaskState != RequestStatus.Created)
            {
                return false;
            }

            Status = RequestStatus.InProgress;
            EpicState = eEpicState.Enqueue;
            return true;
        }

        public virtual bool Terminate()
        {
            if (mTaskState == RequestStatus.Completed || mTaskState == RequestStatus.Failed)
            {
                return false;
            }
            // StateChanged listeners are told about the cancellation. A queued task moves to
            // ResultError, so the runner finishes it without starting it; a pending one ends on
            // its own answer, and its handler may act on the cancellation while it polls.
            mTaskError = EpicError.CancelledErr;
            Status = RequestStatus.Failed;
            if (EpicState == eEpicState.Enqueue)
            {
                EpicState = eEpicState.ResultError;
            }

            return true;
        }

        protected override void OnStateTransition(eEpicState from, eEpicState to)
        {
            // An error set earlier is kept, so a timeout never overwrites a real failure.
            if (to == eEpicState.ResultTimeout && mTaskError == null)
            {
                mTaskError = EpicError.TimeOutErr;
            }

            this.mEpicStateHandler(this, from, to);
        }

        public override bool Tick()
        {
            if (EpicState != eEpicState.PendingResult) { return true; } // whatever we were doing is complete, this tick() function doesnt mean anything anymore
            // While pending, the handler is called with equal from and to states, so it can poll
            // each update.
            this.mEpicStateHandler(this, this.EpicState, this.EpicState);
            return false; // we are waiting
        }

        public void OnError(int errorCode)
        {
            // Zero means no error, so nothing changes.
            if (errorCode == 0) { return; }

            mTaskError = new EpicError
            {
                ErrorCode = errorCode,
                Message = string.Format("[EOS] Epic Error: {0}", errorCode)
            };

            EpicState = eEpicState.ResultError; // kick off the pipeline
        }
    }
}
