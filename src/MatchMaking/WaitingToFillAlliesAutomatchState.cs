using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Carbon.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    #region Classes
    /// <summary>
    /// State where the player already has/fulfilled teammate requirements and is now waiting for the team to fill
    /// </summary>
    internal sealed class WaitingToFillAlliesAutomatchState : AutomatchStateBase
    {
        #region Properties
        /// <summary>
        /// Returns the respective AutomatchState
        /// </summary>
        public override AutomatchState AutomatchState => AutomatchState.TeamFilling;
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        internal WaitingToFillAlliesAutomatchState(EpicAutomatchLobby automatchLobby) : base(automatchLobby) { }
        #endregion

        #region Overrides
        /// <summary>
        /// Enter the state
        /// </summary>
        override protected void OnEnter()
        {
            // This state only opens the lobby and has no tick logic, so moving on depends on the
            // base state or outside code.
            base.OnEnter();

            // Reset group state
            mAutomatchLobby.JoinState = LobbyJoinableState.OpenToAll;            
        }
        #endregion
    }
    #endregion
}
