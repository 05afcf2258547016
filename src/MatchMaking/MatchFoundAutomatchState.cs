/*
 * Final automatch step: it builds an EpicGameLobby from the automatch lobby and reports it through
 * CommonData.OnMatchFound with the local player's team. On the host, it also makes the game lobby
 * joinable, picks a random level for the satisfied game mode and sets the playlist. After the
 * evaluating time, every tick checks that every automatch team member is in the game lobby with a
 * team. Once that holds, it drops the automatch lobby with the notify-only leave and resets the
 * machine to NotSetAutomatchState.
 */
using System;
using Carbon.Attributes;
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;

namespace Systems.Online.Epic.MatchMaking
{
    internal sealed class MatchFoundAutomatchState : AutomatchStateBase
    {
        public override AutomatchState AutomatchState => AutomatchState.MatchFound;

        private EpicGameLobby mGameLobby;
        private string mGameLobbyID;
        private EpicOnlineMatchMakingHelper mMatchMakingHelper;

        internal MatchFoundAutomatchState(EpicAutomatchLobby automatchLobby)
            : base(automatchLobby)
        {
            mMatchMakingHelper = automatchLobby.MatchMakingHelper;
        }

        protected override void OnEnter()
        {
            base.OnEnter();

            mGameLobby = null;
            mGameLobby = new EpicGameLobby(mMatchMakingHelper, mAutomatchLobby.LobbyId);

            AutomatchStateData data = CommonData;

            string localPlayerUid = mMatchMakingHelper.GetStringFromProductUserId(mMatchMakingHelper.LocalUserId);
            // The result is not checked, so OnMatchFound receives whatever value the out parameter
            // holds.
            mAutomatchLobby.TryGetPlayerTeamID(localPlayerUid, out int localPlayerTeamID);

            // The game lobby is seeded from the automatch lobby before OnMatchFound is raised, so
            // receivers get a populated lobby.
            mGameLobby.InitializeFromBeacon(mAutomatchLobby);
            if (mAutomatchLobby.IsHost)
            {
                mGameLobby.JoinState = LobbyJoinableState.Joinable;
                data.OnMatchFound.Invoke(mGameLobby, localPlayerTeamID);

                // Relies on CommonData.SatisfiedGameMode, which PlayersTransitioningAutomatchState
                // sets before moving to SearchingForOpponentsState.
                Suid levelSuid = GetLevelForSelectedGameMode();
                mGameLobby.SetMapID(levelSuid);
                mGameLobby.Playlist = data.SatisfiedGameMode.GameModeSearchID;
            }
            else
            {
                data.OnMatchFound.Invoke(mGameLobby, localPlayerTeamID);
            }
        }

        protected override void OnTick()
        {
            base.OnTick();

            // RunTime counts from entering this state, so nothing below runs until three seconds
            // have passed.
            if (mGameLobby != null && RunTime > mEvaluatingTime)
            {
                if (mAutomatchLobby.IsHost)
                {
                    mAutomatchLobby.AutomatchCompleted = true;
                }

                bool success = false;

                // Only a full roster sets success; otherwise the lobby attributes are refreshed
                // and the check repeats on later ticks.
                if (AreMembersValid())
                {
                    mGameLobby.JoinState = LobbyJoinableState.Joinable;
                    success = true;
                }
                else
                {
                    mAutomatchLobby.UpdateLobbyAttributes();

                    if (mGameLobby.AutomatchState == AutomatchState.RequeueInitiated)
                    {
                        success = false;
                    }
                }

                if (success)
                {
                    // Drops the automatch lobby reference through the notify-only leave, then
                    // resets the machine to NotSet.
                    LeaveAutomatchLobbyForGameLobby();
                    TransitionTo(new NotSetAutomatchState());
                }
            }
        }

        private Suid GetLevelForSelectedGameMode()
        {
            AutomatchStateData automatchStateData = CommonData;
            Suid[] levelSuids = automatchStateData.GameModeSearchAttributes[automatchStateData.SatisfiedGameMode];
            // Uniform pick among the levels listed for the satisfied mode; for example, three
            // level ids give index 0, 1 or 2.
            int randomIndex = sRandom.Next(levelSuids.Length);
            return levelSuids[randomIndex];
        }

        /// <summary>
        /// Returns false at the first member with a null key, a member missing from the game lobby,
        /// or a member present there with team -1. It returns true only when every member of every
        /// team passes, and teams with no members pass trivially.
        /// </summary>
        private bool AreMembersValid()
        {
            foreach (AutomatchTeamInfo teamInfo in mAutomatchLobby.TeamInfo)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, AutomatchLobbyMember> member in teamInfo.Members)
                {
                    string memberNo = member.Key;

                    if (memberNo != null)
                    {
                        if (!mGameLobby.TryGetMember(memberNo, out ILobbyMember lobbyMember))
                        {
                            return false;
                        }
                        else
                        {
                            if (lobbyMember.TeamID == -1)
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Seeded by the runtime, so hosts started in the same second do not draw the same maps.
        /// </summary>
        static private readonly global::System.Random sRandom = new global::System.Random();
    }
}
