/*
 * Host-side settling state entered after lobby joins or leaves. On enter it applies the pending
 * transitions gathered in CommonData, where true assigns the member and false removes it, then
 * clears them. Joins and leaves that arrive while in this state are applied at once and restart
 * the quiet timer. Once the evaluating time has passed since the last such event and all players
 * are initialized, it picks the next state: MatchFound when all teams are full,
 * SearchingForOpponents when the local team is full and no team needs filling, and
 * SearchingForAllies otherwise.
 */
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    internal sealed class PlayersTransitioningAutomatchState : AutomatchStateBase
    {
        public override AutomatchState AutomatchState => AutomatchState.TransitioningPlayers;

        private long mTimeOfLastJoin;
        private uint mPlaylistBitmask;
        private AutomatchState mPreviousState;

        internal PlayersTransitioningAutomatchState(EpicAutomatchLobby automatchLobby, AutomatchState previousState)
            : base(automatchLobby)
        {
            mPreviousState = previousState;
        }

        protected override void OnEnter()
        {
            base.OnEnter();

            // The timer starts at entry, so the quiet period also covers the pending events
            // applied below.
            mTimeOfLastJoin = HighPrecisionSplitTime.Now;

            uint.TryParse(mAutomatchLobby.Playlist, out mPlaylistBitmask);

            AutomatchStateData automatchPendingData = CommonData;

            foreach (KeyValuePair<string, bool> pendingTransition in automatchPendingData.PendingPlayerTransitions)
            {
                string memberNo = pendingTransition.Key;

                if (pendingTransition.Value)
                {
                    ProcessJoiningPlayer(memberNo);
                }
                else
                {
                    mAutomatchLobby.RemovePlayer(memberNo);
                }
            }

            // The map is cleared after the loop because it cannot change while being enumerated;
            // later events go straight to the handlers below.
            automatchPendingData.PendingPlayerTransitions.Clear();
        }

        protected override void OnTick()
        {
            base.OnTick();

            // Both the three-second quiet period and full player initialization must hold; until
            // then the state keeps ticking.
            if (HighPrecisionSplitTime.CalculateDelta(mTimeOfLastJoin, HighPrecisionSplitTime.Now) >= mEvaluatingTime && mAutomatchLobby.AllPlayersIntialized)
            {
                // We haven't selected a game mode yet.
                if (CommonData.SatisfiedGameMode == null)
                {
                    // Example: an override of 4 gives 4, while -1 or 0 falls back to the largest
                    // TeamSize among the modes the playlist bitmask selects.
                    int maxTeamSize = AutomatchStateBase.sMaxAutomatchTeamSizeOverride.Value > 0 ? AutomatchStateBase.sMaxAutomatchTeamSizeOverride.Value : GetMaxTeamSizeForPlaylist();
                    mAutomatchLobby.MaxTeamSize = maxTeamSize;
                    mAutomatchLobby.SetMaxSearchSlots(maxTeamSize);
                }

                if (mAutomatchLobby.AllTeamsFull())
                {
                    TransitionTo(new MatchFoundAutomatchState(mAutomatchLobby));
                }
                else if (mAutomatchLobby.IsTeamFull(mAutomatchLobby.LocalTeamID) && !mAutomatchLobby.TeamNeedFilling(out int _))
                {
                    // The chosen mode's single bit replaces the playlist, narrowing the search to
                    // one mode; if no mode fits, the mode is null and the playlist becomes "0".
                    CommonData.SatisfiedGameMode = SatisfiedGameMode(out uint newPlaylistBitmask);
                    mAutomatchLobby.Playlist = newPlaylistBitmask.ToString();
                    TransitionTo(new SearchingForOpponentsState(mAutomatchLobby));
                }
                else
                {
                    TransitionTo(new SearchingForAlliesState(mAutomatchLobby));
                }
            }
        }

        /// <summary>
        /// Unlike the base handler, there is no lobby-id check and no guard: every host event is
        /// applied at once and pushes the evaluation back.
        /// </summary>
        protected override void OnLobbyMemberJoinedHandler(string lobbyId, string memberNo)
        {
            if (mAutomatchLobby.IsHost)
            {
                mTimeOfLastJoin = HighPrecisionSplitTime.Now;
                ProcessJoiningPlayer(memberNo);
            }
        }

        protected override void OnLobbyMemberLeftHandler(string lobbyId, string memberNo)
        {
            if (mAutomatchLobby.IsHost)
            {
                mTimeOfLastJoin = HighPrecisionSplitTime.Now;
                mAutomatchLobby.RemovePlayer(memberNo);
            }
        }

        /// <summary>
        /// Placement depends on the previous state. After NotSet, everyone starts unassigned (-1).
        /// After WaitingForAllies or FoundAllies, a joiner must land on the local team or is
        /// kicked. After the searching, waiting-for-opponents or migrating states, any team is
        /// allowed, but a joiner left at -1 is kicked. Any other previous state leaves the joiner
        /// untouched.
        /// </summary>
        private void ProcessJoiningPlayer(string memberNo)
        {
            // Start state is a fresh start.
            // Initialize the player in no team and then figure out later
            if (mPreviousState == AutomatchState.NotSet)
            {
                mAutomatchLobby.AssignPlayerToTeam(memberNo, -1);
            }
            else if (mPreviousState == AutomatchState.WaitingForAllies || mPreviousState == AutomatchState.FoundAllies)
            {
                int teamAssigned = mAutomatchLobby.AssignPlayerToTeam(memberNo, mAutomatchLobby.LocalTeamID);
                if (teamAssigned != mAutomatchLobby.LocalTeamID)
                {
                    mAutomatchLobby.KickPlayer(memberNo);
                }
            }
            else if (mPreviousState == AutomatchState.SearchingForOpponents || mPreviousState == AutomatchState.FoundOpponents)
            {
                int teamAssigned = mAutomatchLobby.AssignPlayerToTeam(memberNo, -1);
                if (teamAssigned == -1)
                {
                    mAutomatchLobby.KickPlayer(memberNo);
                }
            }
            else if (mPreviousState == AutomatchState.SearchingForAllies || mPreviousState == AutomatchState.WaitingForOpponents || mPreviousState == AutomatchState.MigratingLobby)
            {
                int teamAssigned = mAutomatchLobby.AssignPlayerToTeam(memberNo, -1);
                if (teamAssigned == -1)
                {
                    mAutomatchLobby.KickPlayer(memberNo);
                }
            }
        }

        /// <summary>
        /// Uses the same bit order as SatisfiedGameMode, with key N as bit N. Example: bitmask 3
        /// with TeamSize 2 and 4 for keys 0 and 1 gives 4, and bitmask 0 gives 0.
        /// </summary>
        private int GetMaxTeamSizeForPlaylist()
        {
            int bitshift = 0;
            int maxTeamSize = 0;

            foreach (GameModeSearchAttribute searchAttr in CommonData.GameModeSearchAttributes.Keys)
            {
                if ((1 << bitshift & mAutomatchLobby.PlaylistBitmask) != 0)
                {
                    if (searchAttr.TeamSize > maxTeamSize)
                    {
                        maxTeamSize = searchAttr.TeamSize;
                    }
                }

                ++bitshift;
            }

            return maxTeamSize;
        }
    }
}
