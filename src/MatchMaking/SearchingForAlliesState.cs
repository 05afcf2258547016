/*
 * Fills the local team by reusing the shared lobby search with IncomingAllies as its evaluation
 * mode and publishing SearchingForAllies as its state. When the base calls TransitionToWaitState,
 * it moves to WaitingForAlliesAutomatchState, keeping the same lobby.
 */
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;
using Systems.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    internal sealed class SearchingForAlliesState : SearchingForLobbiesBaseState
    {
        public override AutomatchState AutomatchState => AutomatchState.SearchingForAllies;

        protected override LobbyEvaluationState EvaluationState => LobbyEvaluationState.IncomingAllies;

        internal SearchingForAlliesState(EpicAutomatchLobby automatchLobby)
            : base(automatchLobby)
        {
        }

        protected override void OnEnter()
        {
            base.OnEnter();
        }

        protected override void TransitionToWaitState()
        {
            TransitionTo(new WaitingForAlliesAutomatchState(mAutomatchLobby));
        }
    }
}
