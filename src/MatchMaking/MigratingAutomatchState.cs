/*
 * Moves the local player from the current automatch lobby to the lobby named by the migration id.
 * On enter, the host publishes that id and makes its lobby joinable, then each member starts an
 * asynchronous search by that id. A hit leads to a join, and a successful join wraps the target in
 * mMigratingLobby and listens to its leave events. Any search or join failure makes OnTick fall
 * back: the host to SearchingForAlliesState, others to WaitingForSearchCompleteAutomatchState.
 * Once the target has placed the local player in a team, the old lobby is left and waiting
 * continues in the new one.
 */
using Carbon.Core.StateMachine;
using Carbon.Online.MatchMaking;

using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;

namespace Systems.Online.Epic.MatchMaking
{
    internal sealed class MigratingAutomatchState : AutomatchStateBase
    {
        public override AutomatchState AutomatchState => AutomatchState.MigratingLobby;

        private string mMigrationLobbyId;
        private LobbySearch mLobbySearchHandle;
        private EpicAutomatchLobby mMigratingLobby;
        /// <summary>
        /// Separate from the base guard of the same name; only this state's leave handler sets it,
        /// so the abort runs once.
        /// </summary>
        private bool mTransitioningState;
        private EpicOnlineMatchMakingHelper mMatchMakingHelper;
        /// <summary>
        /// Set by a failed search, a missing result or a failed join; OnTick reads it on its next
        /// run to fall back.
        /// </summary>
        private bool mAutomatchStateError;

        internal MigratingAutomatchState(EpicAutomatchLobby automatchLobby, string migrationLobbyID)
            : base(automatchLobby)
        {
            mMatchMakingHelper = automatchLobby.MatchMakingHelper;
            mMigrationLobbyId = migrationLobbyID;
            mLobbySearchHandle = null;
            mMigratingLobby = null;
            mTransitioningState = false;
            mAutomatchStateError = false;
        }

        protected override void OnEnter()
        {
            base.OnEnter();

            if (mAutomatchLobby.IsHost)
            {
                mAutomatchLobby.MigrationLobbyId = mMigrationLobbyId;
                mAutomatchLobby.JoinState = LobbyJoinableState.Joinable;
            }

            // The search asks for at most one result, since only the lobby with this exact id is
            // wanted.
            if (!mMatchMakingHelper.GetLobbySearch(1, out mLobbySearchHandle))
            {
                mAutomatchStateError = true;
                return;
            }

            mMatchMakingHelper.SetSearchLobbyId(mLobbySearchHandle, mMigrationLobbyId);

            mMatchMakingHelper.SearchLobby(mLobbySearchHandle, (LobbySearchFindCallbackInfo callbackInfo) =>
            {
                // A state that has exited, and released the search, ignores its answer.
                if (mLobbySearchHandle == null)
                {
                    return;
                }

                if (callbackInfo.ResultCode == Result.Success)
                {
                    // Index 0 is the single result this search can hold.
                    if (mMatchMakingHelper.GetSearchLobbyIdByIndex(mLobbySearchHandle, 0, out LobbyDetails lobbyDetailsHandle, out LobbyDetailsInfo info))
                    {
                        JoinLobbyOptions joinOptions = new JoinLobbyOptions();
                        joinOptions.LobbyDetailsHandle = lobbyDetailsHandle;
                        joinOptions.LocalUserId = mMatchMakingHelper.LocalUserId;
                        joinOptions.PresenceEnabled = false;
                        mMatchMakingHelper.LobbyInterfaceHandle.JoinLobby(joinOptions, null, OnLobbyJoin);
                        // The details handle is released right after the join is started; the join
                        // reports back through OnLobbyJoin.
                        lobbyDetailsHandle.Release();
                    }
                    else
                    {
                        mAutomatchStateError = true;
                    }
                }
                else
                {
                    mAutomatchStateError = true;
                }
            });
        }

        protected override void OnTick()
        {
            base.OnTick();

            if (mAutomatchStateError)
            {
                // no migration target, try to find a new situation
                if (mAutomatchLobby.IsHost)
                {
                    // Clearing the id withdraws the migration target before the host searches for
                    // allies again.
                    mAutomatchLobby.MigrationLobbyId = null;
                    base.TransitionTo(new SearchingForAlliesState(mAutomatchLobby));
                }
                else
                {
                    base.TransitionTo(new WaitingForSearchCompleteAutomatchState(mAutomatchLobby));
                }
                // Returning stops the tick from also checking the target lobby after a fallback
                // has been queued.
                return;
            }


            if (mMigratingLobby != null)
            {
                bool success = false;

                // Do not transition until all visitors have left this lobby
                if (mAutomatchLobby.IsHost && mAutomatchLobby.SlotsActive > 1)
                {
                    return;
                }

                string localPlayerUid = mMatchMakingHelper.GetStringFromProductUserId(mMatchMakingHelper.LocalUserId);
                // The target must have team data that places the local player before the migration
                // counts as done.
                if (   mMigratingLobby.TeamInfo != null 
                    && mMigratingLobby.TryGetPlayerTeamID(localPlayerUid, out int _))
                {
                    success = true;
                }

                if (success)
                {
                    LeaveAutomatchLobby();
                    // The old lobby is left fully, and this state's handler is detached from the
                    // target before the next state takes the target over.
                    mMigratingLobby.OnLobbyMemberLeft -= OnLobbyMemberLeftHandler;
                    base.TransitionTo(new WaitingForSearchCompleteAutomatchState(mMigratingLobby));
                }
            }
        }

        protected override void OnExit()
        {
            base.OnExit();

            // Releasing and nulling the handle makes any late search callback return early.
            if (mLobbySearchHandle != null)
            {
                mLobbySearchHandle.Release();
                mLobbySearchHandle = null;
            }
        }

        /// <summary>
        /// A failed join sets the error flag for OnTick. A successful join wraps the lobby,
        /// initializes it with the stored playlist and MMR, pushes the local lobby data and hooks
        /// only its leave event.
        /// </summary>
        private void OnLobbyJoin(JoinLobbyCallbackInfo callbackInfo)
        {
            if (callbackInfo.ResultCode != Result.Success)
            {
                mAutomatchStateError = true;
                return;
            }

            AutomatchStateData data = CommonData;
            mMigratingLobby = new EpicAutomatchLobby(mMatchMakingHelper, callbackInfo.LobbyId);
            mMigratingLobby.Initialize(null, data.LocalPlaylistBitmask, data.LocalPlayerMMR);
            mMigratingLobby.UpdateLocalLobbyData();
            mMigratingLobby.OnLobbyMemberLeft += OnLobbyMemberLeftHandler;
        }

        /// <summary>
        /// Aborts the migration when a player from the old lobby's teams leaves the target lobby;
        /// the flag keeps it to a single abort. Leaves from the old lobby, which this handler also
        /// gets, or before the target is joined, are ignored.
        /// </summary>
        protected override void OnLobbyMemberLeftHandler(string lobbyId, string memberNo)
        {
            if (lobbyId == mMigratingLobby?.LobbyId && mAutomatchLobby.TryGetPlayerTeamID(memberNo, out int teamID) && !mTransitioningState)
            {
                mTransitioningState = true;
                mMigratingLobby.OnLobbyMemberLeft -= OnLobbyMemberLeftHandler;
                mMigratingLobby.Leave();
                mMigratingLobby = null;
                
                if (mAutomatchLobby.IsHost)
                {
                    // The host re-evaluates its old lobby with MigratingLobby as the previous
                    // state, so rejoining players may be placed on any team.
                    TransitionTo(new PlayersTransitioningAutomatchState(mAutomatchLobby, AutomatchState));
                }
                else
                {
                    TransitionTo(new WaitingForSearchCompleteAutomatchState(mAutomatchLobby));
                }
            }
        }
    }
}
