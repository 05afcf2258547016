using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Carbon.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    /// <summary>
    /// State where the party waits for allies before searching again
    /// </summary>
    internal sealed class WaitingForAlliesAutomatchState : WaitingForTeamBaseState
    {
        /// <summary>
        /// Returns the respective AutomatchState
        /// </summary>
        public override AutomatchState AutomatchState => AutomatchState.TeamPicking;

        /// <summary>
        /// Constructor
        /// </summary>
        internal WaitingForAlliesAutomatchState(EpicAutomatchLobby automatchLobby) : base(automatchLobby) { }

        /// <summary>
        /// Enter the state
        /// </summary>
        override protected void OnEnter()
        {
            base.OnEnter();

            // The lobby is opened to everyone while the party waits, so others can join it.
            mAutomatchLobby.JoinState = LobbyJoinableState.OpenToAll;

            // The playlist is only used when the satisfied game mode has not changed.
            var satisfiedGameMode = SatisfiedGameMode(out uint playlist);

            var commonData = CommonData;

            // Searching for opponents starts only when the same mode is satisfied on two entries
            // in a row; otherwise the new mode is stored and checked again on the next entry.
            if (commonData.SatisfiedGameMode != null && satisfiedGameMode != null && satisfiedGameMode.ID == commonData.SatisfiedGameMode.ID)
            {
                // The playlist is stored as text, and the search state turns it back into a
                // bitmask.
                mAutomatchLobby.Playlist = playlist.ToString();
                TransitionTo(new SearchingForOpponentsState(mAutomatchLobby));
            }
            else
            {
                commonData.SatisfiedGameMode = satisfiedGameMode;
            }
        }

        /// <summary>
        /// Searches for allies again
        /// </summary>
        override protected void TransitionToSearchState()
        {
            TransitionTo(new SearchingForAlliesState(mAutomatchLobby));
        }
    }
}
