using Carbon.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    /// <summary>
    /// Wherew the party is waiting for the server to create a lobby for them
    /// </summary>
    internal sealed class WaitingForSearchCompleteAutomatchState : AutomatchStateBase
    {
        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        internal WaitingForSearchCompleteAutomatchState(EpicAutomatchLobby automatchLobby) : base(automatchLobby) { }
        #endregion

        #region Properties
        /// <summary>
        /// Returns the respective AutomatchState
        /// </summary>
        public override AutomatchState AutomatchState => AutomatchState.WaitingSearchComplete;
        #endregion

        /// <summary>
        /// Enter the state
        /// </summary>
        override protected void OnEnter()
        {
            base.OnEnter();  
        }

        /// <summary>
        /// Called when the state exits
        /// </summary>
        override protected void OnExit() { base.OnExit(); }

        /// <summary>
        /// Moves on once the match is found or a migration is requested
        /// </summary>
        override protected void OnTick()
        {
            base.OnTick();    
            
            // Nothing is checked until the evaluation time has passed.
            if(RunTime >= mEvaluatingTime)
            {
                // A finished automatch takes priority over a pending migration.
                if(mAutomatchLobby.AutomatchCompleted)
                {
                    TransitionTo(new MatchFoundAutomatchState(mAutomatchLobby));
                }
                else if (mAutomatchLobby.AutomatchState == AutomatchState.Migrating && !string.IsNullOrEmpty(mAutomatchLobby.MigrationLobbyId))
                {
                    // A migration needs both the Migrating state and an id that is not empty; with
                    // no id the state keeps waiting.
                    TransitionTo(new MigratingAutomatchState(mAutomatchLobby, mAutomatchLobby.MigrationLobbyId));
                    
                }
            }
            
        }
    }
}
