using Carbon.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    /// <summary>
    /// State where the party waits for the opposing team to fill
    /// </summary>
    internal sealed class WaitingToFillOpponentsAutomatchState : AutomatchStateBase
    {
        #region Properties
        /// <summary>
        /// Returns the respective AutomatchState
        /// </summary>
        public override AutomatchState AutomatchState => AutomatchState.OtherTeamFilling;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        internal WaitingToFillOpponentsAutomatchState(EpicAutomatchLobby automatchLobby) : base(automatchLobby) { }
        #endregion

        #region Overrides
        /// <summary>
        /// Enter the state
        /// </summary>
        override protected void OnEnter()
        {
            // This state only opens the lobby to everyone; it does not move to another state
            // itself.
            base.OnEnter();

            mAutomatchLobby.JoinState = LobbyJoinableState.OpenToAll;
        }
        #endregion
    }
}
