/*
 * Shared base for the automatch states of a state machine whose shared data is AutomatchStateData,
 * reached through CommonData. Each state holds the current automatch lobby. On enter, the host
 * writes the state's own AutomatchState value into the lobby, and the state subscribes to member
 * join and leave events. On tick it drives the lobby's Update, and on exit it unsubscribes.
 * Host-side join and leave events are stored in CommonData.PendingPlayerTransitions and queue a
 * single move to PlayersTransitioningAutomatchState, which consumes that map. After either leave
 * helper, mAutomatchLobby is null.
 */
using System;
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;
using Carbon.Simulation.Data;
using Systems.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    internal abstract class AutomatchStateBase : StateBase<AutomatchStateData>
    {
        /// <summary>
        /// The default -1 means no override; SatisfiedGameMode compares it with the local team
        /// size, and PlayersTransitioningAutomatchState uses it as the max team size only when it
        /// is above zero.
        /// </summary>
        public static readonly ConfigIntVar sMaxAutomatchTeamSizeOverride = new ConfigIntVar("online", "automatch_max_team_size", "The max number of players in a team for auto matching", -1, int.MinValue, int.MaxValue);
        public abstract AutomatchState AutomatchState { get; }
        protected EpicAutomatchLobby mAutomatchLobby;
        public EpicAutomatchLobby AutomatchLobby => mAutomatchLobby;
        /// <summary>
        /// Set by the first host join or leave event, so a burst of events queues one
        /// PlayersTransitioningAutomatchState rather than one per event.
        /// </summary>
        private bool mTransitioningState = false;
        /// <summary>
        /// Quiet period used by subclasses: MatchFoundAutomatchState waits this long after
        /// entering, and PlayersTransitioningAutomatchState waits this long after the last join or
        /// leave.
        /// </summary>
        protected readonly TimeSpan mEvaluatingTime = TimeSpan.FromSeconds(3);

        internal AutomatchStateBase(EpicAutomatchLobby automatchLobby)
        {
            mAutomatchLobby = automatchLobby;
        }

        /// <summary>
        /// Clearing the guard lets events from the replacement lobby start a new transition.
        /// </summary>
        internal virtual void UpdateAutomatchLobby(EpicAutomatchLobby updatedLobby)
        {
            mAutomatchLobby = updatedLobby;
            mTransitioningState = false;
        }

        protected override void OnEnter()
        {
            if (mAutomatchLobby != null)
            {
                // Only the host writes the state into the lobby; other members leave that value as
                // it is.
                if (mAutomatchLobby.IsHost)
                {
                    mAutomatchLobby.AutomatchState = AutomatchState;
                }

                // NotSetAutomatchState is built with a null lobby, so it subscribes to nothing.
                RegisterLobbyHandlers();
            }
        }

        protected override void OnTick()
        {
            if (mAutomatchLobby != null)
            {
                mAutomatchLobby.Update();
            }
        }

        protected override void OnExit()
        {
            if (mAutomatchLobby != null)
            {
                // If a leave helper already ran, the lobby is null here, so the handlers are not
                // removed a second time.
                UnregisterLobbyHandlers();
            }
        }

        private void RegisterLobbyHandlers()
        {
            mAutomatchLobby.OnLobbyMemberJoined += OnLobbyMemberJoinedHandler;
            mAutomatchLobby.OnLobbyMemberLeft += OnLobbyMemberLeftHandler;
        }

        private void UnregisterLobbyHandlers()
        {
            mAutomatchLobby.OnLobbyMemberJoined -= OnLobbyMemberJoinedHandler;
            mAutomatchLobby.OnLobbyMemberLeft -= OnLobbyMemberLeftHandler;
        }

        /// <summary>
        /// Full leave; nulling the reference makes OnTick, OnExit and Shutdown skip their lobby
        /// work from then on.
        /// </summary>
        protected void LeaveAutomatchLobby()
        {
            mAutomatchLobby.Leave();
            UnregisterLobbyHandlers();
            mAutomatchLobby = null;
        }

        /// <summary>
        /// Same as LeaveAutomatchLobby but uses LeaveOnlyRemoveNotify; MatchFoundAutomatchState
        /// calls it once the game lobby holds every member.
        /// </summary>
        protected void LeaveAutomatchLobbyForGameLobby()
        {
            mAutomatchLobby.LeaveOnlyRemoveNotify();
            UnregisterLobbyHandlers();
            mAutomatchLobby = null;
        }

        /// <summary>
        /// Walks the GameModeSearchAttributes keys in enumeration order, treating key N as bit N of
        /// the playlist, and returns the first selected mode that fits the local team. Example:
        /// with playlist "5", bits 0 and 2 are set. If the team has 2 players, mode 0 has TeamSize
        /// 4 and mode 2 has TeamSize 2, it returns mode 2 with bitmask 4. An override equal to the
        /// team size instead picks the first selected mode.
        /// </summary>
        protected GameModeSearchAttribute SatisfiedGameMode(out uint satisfiedBitmask)
        {
            int gameModeBitIndex = 0;
            satisfiedBitmask = 0;

            // A playlist that is not a plain unsigned number gives null and a zero bitmask.
            if (!uint.TryParse(mAutomatchLobby.Playlist, out uint currentPlaylistBitmask))
            {
                return null;
            }

            foreach (GameModeSearchAttribute gameModeSearchAttribute in CommonData.GameModeSearchAttributes.Keys)
            {
                uint gameModeBit = (uint)(1 << gameModeBitIndex);

                if ((gameModeBit & currentPlaylistBitmask) != 0)
                {
                    int teamSizeOverride = sMaxAutomatchTeamSizeOverride.Value;
                    int currentTeamSize = mAutomatchLobby.TeamInfo[mAutomatchLobby.LocalTeamID].PlayerCount;

                    // Immediately choose the override if it is valid
                    if (teamSizeOverride == currentTeamSize)
                    {
                        satisfiedBitmask = gameModeBit;
                        return gameModeSearchAttribute;
                    }
                    // Otherwise default to the team size of the playlist
                    else if (gameModeSearchAttribute.TeamSize == currentTeamSize)
                    {
                        satisfiedBitmask = gameModeBit;
                        return gameModeSearchAttribute;
                    }
                }

                ++gameModeBitIndex;
            }

            // No selected mode fits, so the result is null and the bitmask stays 0.
            return null;
        }

        protected virtual void OnLobbyMemberJoinedHandler(string lobbyId, string memberNo)
        {
            // Only the host reacts, and not while migrating.
            if (lobbyId == mAutomatchLobby.LobbyId && mAutomatchLobby.IsHost && AutomatchState != AutomatchState.MigratingLobby)
            {
                if (!mTransitioningState)
                {
                    mTransitioningState = true;
                    TransitionTo(new PlayersTransitioningAutomatchState(mAutomatchLobby, AutomatchState));
                }

                // A join that follows a pending leave cancels it, so the member keeps its team.
                if (!CommonData.PendingPlayerTransitions.Remove(memberNo))
                {
                    // A true entry is later turned into a team assignment by
                    // PlayersTransitioningAutomatchState.
                    CommonData.PendingPlayerTransitions.Add(memberNo, true);
                }
            }
        }

        protected virtual void OnLobbyMemberLeftHandler(string lobbyId, string memberNo)
        {
            // Leaves are also ignored once a match has been found.
            if (lobbyId == mAutomatchLobby.LobbyId && mAutomatchLobby.IsHost && AutomatchState != AutomatchState.MigratingLobby && AutomatchState != AutomatchState.MatchFound)
            {
                if (!mTransitioningState)
                {
                    mTransitioningState = true;
                    TransitionTo(new PlayersTransitioningAutomatchState(mAutomatchLobby, AutomatchState));
                }

                AutomatchStateData data = CommonData;

                // A leave that follows a pending join cancels it, so the member is never assigned;
                // otherwise a false entry marks the member for RemovePlayer.
                if (!data.PendingPlayerTransitions.ContainsKey(memberNo))
                {
                    data.PendingPlayerTransitions.Add(memberNo, false);
                }
                else
                {
                    data.PendingPlayerTransitions.Remove(memberNo);
                }
            }
        }

        protected void OnMatchmakingError()
        {
            CommonData.OnMatchmakingError.Invoke();
        }

        /// <summary>
        /// Leaves the lobby only if this state still holds one; a state that handed its lobby off,
        /// or never had one, does nothing.
        /// </summary>
        internal void Shutdown()
        {
            if (mAutomatchLobby != null)
            {
                LeaveAutomatchLobby();
            }
        }
    }
}
