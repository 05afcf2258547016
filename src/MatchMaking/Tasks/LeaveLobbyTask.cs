/*
 * Leaves an EpicGameLobby. Activate sends a leave request for the lobby's ID and the local user.
 * OnLobbyLeave turns the callback result into success or error, Complete cleans up the local lobby
 * object, and FinalizeState maps any recorded error to Failed.
 */
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices.Lobby;

namespace Systems.Online.Epic.MatchMaking.Tasks
{
    class LeaveLobbyTask : MatchMakingTask<EmptyResponse>
    {
        EpicGameLobby mLobby = null;

        public LeaveLobbyTask(EpicOnlineMatchMakingHelper matchmakingHelper, EpicGameLobby lobby) : base(matchmakingHelper)
        {
            mLobby = lobby;
        }

        protected override void OnEpicStateChanged(EpicTask<EmptyResponse> task, eEpicState oldState, eEpicState newState)
        {
            switch (newState)
            {
                case eEpicState.Enqueue:
                    {
                        mRunner.EnqueueTask(this);
                    }
                    break;
                case eEpicState.Activate:
                    {
                        LeaveLobbyOptions leaveOptions = new LeaveLobbyOptions()
                        {
                            LobbyId = mLobby.LobbyID,
                            LocalUserId = MatchMakingHelper.LocalUserId
                        };

                        // The lobby interface is taken from the runner's platform. The task stays
                        // in PendingResult until OnLobbyLeave runs.
                        mRunner.Platform.GetLobbyInterface().LeaveLobby(leaveOptions, null, OnLobbyLeave);
                        EpicState = eEpicState.PendingResult;
                    }
                    break;
                case eEpicState.Complete:
                    {
                        // Cleanup runs on Complete rather than inside OnLobbyLeave, so it follows
                        // the task's state flow instead of the callback.
                        mLobby.Cleanup();
                    }
                    break;
                case eEpicState.FinalizeState:
                    {
                        if (mTaskError != null)
                        {
                            Status = RequestStatus.Failed;
                        }
                        else
                        {
                            Status = RequestStatus.Success;
                        }
                    }
                    break;
            }
        }

        private void OnLobbyLeave(LeaveLobbyCallbackInfo callbackInfo)
        {
            // Any other code is stored as an EpicError carrying that code, and the task enters
            // ResultError.
            if (callbackInfo.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                EpicState = eEpicState.ResultSuccess;
            }
            else
            {
                OnMatchMakingError(callbackInfo.ResultCode);
                EpicState = eEpicState.ResultError;
            }
        }
    }
}
