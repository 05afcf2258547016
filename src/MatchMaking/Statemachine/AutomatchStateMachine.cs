/*
 * Automatch state machine over AutomatchStateData. It exposes its current state as an
 * AutomatchStateBase and shuts that state down before stopping itself.
 */
using Carbon.Core.StateMachine;

namespace Systems.Online.Epic.MatchMaking.Statemachine
{
    class AutomatchStateMachine : StateMachineBase<AutomatchStateMachine, AutomatchStateData>
    {
        #region Public Interface
        public AutomatchStateBase CurrentAutomatchState { get { return CurrentState as AutomatchStateBase; } }
        #endregion

        #region Constructors
        public AutomatchStateMachine(AutomatchStateData data) : base(data, 2)
        {
            
        }
        #endregion

        /// <summary>
        /// Requires the current state to be an AutomatchStateBase. The state's own Shutdown runs
        /// before StopFSM.
        /// </summary>
        public void Shutdown()
        {
            CurrentAutomatchState.Shutdown();
            StopFSM();
        }
    }
}
