using Carbon.Online.MatchMaking;
using Systems.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    /// <summary>
    /// State where a player searches for opponents for matchmaking
    /// </summary>
    internal sealed class SearchingForOpponentsState : SearchingForLobbiesBaseState
    {
        #region Properties
        /// <summary>
        /// Which state are we evaluating current lobbies for?
        /// </summary>
        protected override LobbyEvaluationState EvaluationState => LobbyEvaluationState.OpponentEvaluation;

        /// <summary>
        /// Returns the respective AutomatchState
        /// </summary>
        public override AutomatchState AutomatchState => AutomatchState.OtherTeamEvaluating;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        internal SearchingForOpponentsState(EpicAutomatchLobby automatchLobby) : base(automatchLobby)
        {

        }
        #endregion

        #region Overrides
        /// <summary>
        /// Enter the state
        /// </summary>
        override protected void OnEnter()
        {
            base.OnEnter();

            // A positive override replaces the team size from the game mode; zero or less keeps
            // the mode's value.
            mAutomatchLobby.MaxTeamSize = sMaxAutomatchTeamSizeOverride.Value > 0 ? sMaxAutomatchTeamSizeOverride.Value : CommonData.SatisfiedGameMode.TeamSize;
            // Search slots cover every team at the maximum size, for example two teams of 4 give 8
            // slots.
            mAutomatchLobby.SetMaxSearchSlots(mAutomatchLobby.MaxTeamSize * mAutomatchLobby.TeamCount);
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Waits for opponents when no lobby was found
        /// </summary>
        protected override void TransitionToWaitState()
        {
            // Nothing suitable was found, so the party waits a random time before searching for
            // opponents again.
            TransitionTo(new WaitingForOpponentsAutomatchState(mAutomatchLobby));
        }
        #endregion
    }
}
