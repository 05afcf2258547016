/*
 * Runs as a matchmaking task that creates, refreshes or leaves an Epic lobby, depending on which
 * of beacon and existing lobby it receives. OnEpicStateChanged drives the work: Enqueue hands the
 * task to the runner, Activate picks a branch, and FinalizeState reports the outcome. Create and
 * leave are asynchronous, and their callbacks move the state on, while refreshing an existing
 * lobby finishes at once. At finalization a non-null result triggers the joined callback, a
 * cleared result with an existing lobby triggers the left callback, and any recorded error marks
 * the request failed.
 */
using System;

using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;

using Epic.OnlineServices.Lobby;

namespace Systems.Online.Epic.MatchMaking.Tasks
{
    internal class AdvertiseLobbyTask : MatchMakingTask<ILobbySession>
    {
        INetworkService mNetworkService = null;
        ILobbyBeacon mLobbyBeacon = null;

        Action<EpicGameLobby> mOnJoined = null;
        Action<EpicGameLobby> mOnLeft = null;

        EpicGameLobby mExistingLobby = null;

        /// <summary>
        /// Taken from the beacon's slot maximum, or 12 when no beacon is given.
        /// </summary>
        private int mMaxLobbyMembers = 0;

        /// <summary>
        /// Sent as the bucket ID of every lobby this task creates.
        /// </summary>
        const string BucketId = "ORCA";

        public AdvertiseLobbyTask(
             INetworkService netService
            ,EpicOnlineMatchMakingHelper matchmakingHelper
            ,ILobbyBeacon beacon
            ,EpicGameLobby existingSession
            ,Action<EpicGameLobby> lobbyJoined
            ,Action<EpicGameLobby> lobbyLeft)
			: base(matchmakingHelper)
		{
			mNetworkService = netService;
			
            mExistingLobby = existingSession;
            
            mOnJoined = lobbyJoined;
            mOnLeft = lobbyLeft;
            
            mMaxLobbyMembers = beacon != null ? beacon.SlotsMaximum : 12;
            mLobbyBeacon = beacon;
        }

        protected override void OnEpicStateChanged(EpicTask<ILobbySession> task, EpicTask.eEpicState oldState, EpicTask.eEpicState newState)
        {
            switch (newState) 
			{
				case eEpicState.Enqueue: 
				{
                    // Activate is reached only after the runner processes the queued task.
                    mRunner.EnqueueTask(this);
                    
                    break;
                }

                case eEpicState.Activate:
                {
                    // without a beacon there is nothing to create, and without a session nothing to leave
                    if (mExistingLobby == null && mLobbyBeacon == null)
                    {
                        // With neither lobby nor beacon there is no work, so the task reports
                        // NotFound.
                        OnMatchMakingError(global::Epic.OnlineServices.Result.NotFound);
                        break;
                    }

                    // if the session doesnt exist, we create it
                    if (mExistingLobby == null)
                    {
                        CreateLobbyOptions options = new CreateLobbyOptions();

                        options.LocalUserId = MatchMakingHelper.LocalUserId;
                        options.PermissionLevel = LobbyPermissionLevel.Publicadvertised;
                        // Cast from the beacon's int slot count to the SDK's unsigned limit.
                        options.MaxLobbyMembers = (uint)mMaxLobbyMembers;
                        options.PresenceEnabled = true;
                        options.AllowInvites = true;
                        options.BucketId = BucketId;

                        // The result arrives in OnLobbyCreated; the client data is null.
                        mRunner.Platform.GetLobbyInterface().CreateLobby(options, null, OnLobbyCreated);

                        EpicState = eEpicState.PendingResult;
                    }
                    else
                    {
                        // if the beacon is null, this means we no longer need to be in the lobby,
                        // so we stop advertising
                        if (mLobbyBeacon == null)
                        {
                            var options = new LeaveLobbyOptions();
                            options.LobbyId = mExistingLobby.LobbyID;
                            options.LocalUserId = MatchMakingHelper.LocalUserId;

                            mRunner.Platform.GetLobbyInterface().LeaveLobby(options, null, OnLobbyLeave);

                            // A null result is what makes FinalizeState invoke the left callback
                            // instead of the joined one.
                            mTaskResult = null;

                            // OnLobbyLeave sets the result once the service has answered.
                            EpicState = eEpicState.PendingResult;
                        }
                        // if valid, we just update the info on the beacon to the provided data
                        else
                        {
                            // Only the local join state is copied; no lobby update is sent, so the
                            // task succeeds immediately.
                            mExistingLobby.JoinState = mLobbyBeacon.JoinState;

                            mTaskResult = mExistingLobby;

                            EpicState = EpicTask.eEpicState.ResultSuccess;
                        }
                    }
                    break;
                }

				case eEpicState.FinalizeState:
				{
					// With an error no callback runs, even if a result was set.
					if (mTaskError != null) { Status = RequestStatus.Failed; break; }

					// A new or refreshed lobby counts as joined; the cast holds because the result
					// is only ever set to an EpicGameLobby.
					if (mTaskResult != null) { mOnJoined.Invoke((EpicGameLobby)mTaskResult); }
					else if (mExistingLobby != null) { mOnLeft.Invoke(mExistingLobby); }

					Status = RequestStatus.Success;
					
					break;
				}
			}
        }

        private void OnLobbyCreated(CreateLobbyCallbackInfo callbackInfo)
        {
            if (callbackInfo.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                // Wraps the service-assigned lobby ID and copies the requested beacon's settings
                // into it.
                EpicLobbyBeacon beacon = new EpicLobbyBeacon(MatchMakingHelper, callbackInfo.LobbyId);
                beacon.InitializeFromBeacon(mLobbyBeacon);

                EpicGameLobby lobby = new EpicGameLobby(beacon);
                lobby.Initialize(mNetworkService, -1);

                mTaskResult = lobby;

                EpicState = eEpicState.ResultSuccess;
            }
            else
            {
                OnMatchMakingError(callbackInfo.ResultCode);
                // Records the error so FinalizeState can mark the request failed, then leaves the
                // pending state.
                EpicState = eEpicState.ResultError;
            }
        }

        private void OnLobbyLeave(LeaveLobbyCallbackInfo callbackInfo)
        {
            if (callbackInfo.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                EpicState = eEpicState.ResultSuccess;
            }
            else
            {
                // A failed leave is treated as an error, so the left callback is not invoked.
                OnMatchMakingError(callbackInfo.ResultCode);
                EpicState = eEpicState.ResultError;
            }
        }
    }
}
