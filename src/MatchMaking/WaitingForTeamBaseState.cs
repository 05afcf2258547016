using Carbon.Online.MatchMaking;
using System;

namespace Systems.Online.Epic.MatchMaking
{
    /// <summary>
    /// Abstract state where the party waits a random time before searching again
    /// </summary>
    internal abstract class WaitingForTeamBaseState : AutomatchStateBase
    {
        #region Constants
        /// <summary>
        /// The wait lasts a whole number of seconds between these limits, both included.
        /// </summary>
        private const int kMinStateTimeSec = 30;
        private const int kMaxStateTimeSec = 40;
        #endregion

        #region Member Data
        /// <summary>
        /// Seeded by the runtime, so clients started together still wait for different times; the
        /// generator is shared by every waiting state.
        /// </summary>
        private static readonly System.Random sRandom = new System.Random();
        #endregion

        #region Constructor
        /// <summary>
        /// Constructor
        /// </summary>
        internal WaitingForTeamBaseState(EpicAutomatchLobby automatchLobby) : base(automatchLobby) { }
        #endregion

        #region Overrides
        /// <summary>
        /// Enter the state
        /// </summary>
        override protected void OnEnter()
        {
            base.OnEnter();

            // While it waits, the lobby stays open to everyone so others can join before the next
            // search.
            mAutomatchLobby.JoinState = LobbyJoinableState.OpenToAll;

            mRandomWaitTime = TimeSpan.FromMilliseconds(GenerateRandomStateTimeMS());
        }

        /// <summary>
        /// Searches again once the wait time has passed
        /// </summary>
        override protected void OnTick()
        {
            base.OnTick();            

            // The search state is entered again on every tick once the wait time has passed.
            if (RunTime >= mRandomWaitTime)
            {
                TransitionToSearchState();
            }
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// Generates random time in millisecond we stay in the state
        /// </summary>
        /// <returns></returns>
        private int GenerateRandomStateTimeMS()
        {
            // The upper limit of Next is exclusive, so the +1 lets 40 seconds be chosen; the
            // result is from 30000 to 40000 ms.
            return sRandom.Next(kMinStateTimeSec, kMaxStateTimeSec + 1) * 1000;
        }

        /// <summary>
        /// Transitions back to the search state
        /// </summary>
        abstract protected void TransitionToSearchState();
        #endregion

        #region Member Data
        /// <summary>
        /// How long we stay in the state
        /// </summary>
        protected TimeSpan mRandomWaitTime;
        #endregion
    }
}
