using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;
using Systems.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    /// <summary>
    ///  Represents the "Not Matched" state. Qualities : local player is not in a lobby and has no lobby session
    ///  
    /// This is the start State, as well as the end State.
    /// </summary>
    internal sealed class NotSetAutomatchState : AutomatchStateBase
    {
        /// <summary>
        /// Has no lobby. The first call to UpdateAutomatchLobby starts the search for allies.
        /// </summary>
        public override AutomatchState AutomatchState => AutomatchState.NotSet;

        internal NotSetAutomatchState()
            : base(null)
        {
        }

        internal override void UpdateAutomatchLobby(EpicAutomatchLobby updatedLobby)
        {
            base.UpdateAutomatchLobby(updatedLobby);
            TransitionTo(new SearchingForAlliesState(updatedLobby));
        }
    }
}
