using Carbon.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    /// <summary>
    /// State where the party waits for opponents before searching again
    /// </summary>
    internal sealed class WaitingForOpponentsAutomatchState : WaitingForTeamBaseState
    {
        #region Properties
        /// <summary>
        /// Returns the respective AutomatchState
        /// </summary>
        public override AutomatchState AutomatchState => AutomatchState.OtherTeamPicking;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        internal WaitingForOpponentsAutomatchState(EpicAutomatchLobby automatchLobby) : base(automatchLobby) { }
        #endregion

        #region Overrides
        /// <summary>
        /// Enter the state
        /// </summary>
        override protected void OnEnter()
        {
            // All the waiting and the random delay come from the base state.
            base.OnEnter();
        }

        /// <summary>
        /// Searches for opponents again
        /// </summary>
        override protected void TransitionToSearchState()
        {
            // Each wait leads back to a new opponent search, which runs the MMR stage check again
            // on entry.
            TransitionTo(new SearchingForOpponentsState(mAutomatchLobby));
        }
        #endregion
    }
}
