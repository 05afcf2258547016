// Stand-in for the Carbon engine's finite state machine: written from its callers.
using System;

namespace Carbon.Core.StateMachine
{
    public interface IState<TData>
    {
    }

    interface IStateMachine<TData>
    {
        TData Data { get; }
        IState<TData> CurrentState { get; }
        void Request(StateBase<TData> next);
    }

    public abstract class StateBase<TData> : IState<TData>
    {
        IStateMachine<TData> mMachine;
        long mEnteredAt;

        protected TData CommonData => mMachine.Data;
        protected TimeSpan RunTime => HighPrecisionSplitTime.CalculateDelta(mEnteredAt, HighPrecisionSplitTime.Now);

        protected virtual void OnEnter()
        {
        }

        protected virtual void OnTick()
        {
        }

        protected virtual void OnExit()
        {
        }

        // Taken up when the current OnEnter/OnTick returns, or at the next Tick; the last request wins.
        protected void TransitionTo(StateBase<TData> next)
        {
            if (mMachine != null && mMachine.CurrentState == this)
                mMachine.Request(next);
        }

        internal void Enter(IStateMachine<TData> machine)
        {
            mMachine = machine;
            mEnteredAt = HighPrecisionSplitTime.Now;
            OnEnter();
        }

        internal void Tick()
        {
            OnTick();
        }

        internal void Exit()
        {
            OnExit();
        }
    }

    public abstract class StateMachineBase<TMachine, TData> : IStateMachine<TData> where TMachine : StateMachineBase<TMachine, TData>
    {
        readonly TData mData;
        StateBase<TData> mCurrent;
        StateBase<TData> mNext;

        public event Action<IState<TData>, IState<TData>> OnPostStateTransition;

        public IState<TData> CurrentState => mCurrent;
        TData IStateMachine<TData>.Data => mData;

        protected StateMachineBase(TData data, int flags)
        {
            mData = data;
        }

        void IStateMachine<TData>.Request(StateBase<TData> next)
        {
            mNext = next;
        }

        public void StartFSM(StateBase<TData> state)
        {
            mNext = state;
            ApplyTransitions();
        }

        public void Tick()
        {
            ApplyTransitions();
            if (mCurrent != null)
            {
                mCurrent.Tick();
                ApplyTransitions();
            }
        }

        public void StopFSM()
        {
            StateBase<TData> last = mCurrent;
            mCurrent = null;
            mNext = null;
            if (last != null)
                last.Exit();
        }

        void ApplyTransitions()
        {
            while (mNext != null)
            {
                StateBase<TData> from = mCurrent;
                StateBase<TData> to = mNext;
                mCurrent = to;
                mNext = null;
                if (from != null)
                    from.Exit();
                to.Enter(this);
                OnPostStateTransition?.Invoke(from, to);
            }
        }
    }
}
