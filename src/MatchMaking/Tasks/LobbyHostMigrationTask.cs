/*
 * Promotes another lobby member to host through the Epic lobby interface, and can drop the local
 * lobby object afterwards. Activate converts the target's NetworkPlayerID into a product user ID
 * and sends the promote request. OnHostMigrate records success or the Epic error. Complete cleans
 * up the lobby when the task was asked to leave after migrating, and FinalizeState sets Failed or
 * Success.
 */
using Carbon.Network;
using Carbon.Online;
using Epic.OnlineServices.Lobby;

namespace Systems.Online.Epic.MatchMaking.Tasks
{
    class LobbyHostMigrationTask : MatchMakingTask<EmptyResponse>
    {
        EpicGameLobby mLobby = null;
        NetworkPlayerID mNewHostId = null;
        /// <summary>
        /// Set from the constructor's LeaveLobby argument and read only on Complete.
        /// </summary>
        bool LeaveLobbyAfterMigrate = false;

        public LobbyHostMigrationTask(EpicOnlineMatchMakingHelper matchmakingHelper, EpicGameLobby lobby, NetworkPlayerID newHostId, bool LeaveLobby) : base(matchmakingHelper)
        {
            mLobby = lobby;
            mNewHostId = newHostId;
            LeaveLobbyAfterMigrate = LeaveLobby;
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
                        // No lobby is handed in for an id that is not active, so there is nothing to promote in.
                        if (mLobby == null)
                        {
                            // NotFound sets the task error and ResultError. The break skips both
                            // the request and the move to PendingResult.
                            OnMatchMakingError(global::Epic.OnlineServices.Result.NotFound);
                            break;
                        }

                        // The new host comes in as a NetworkPlayerID, and the helper converts it
                        // into the product user ID that the promote call needs.
                        PromoteMemberOptions promoteOptions = new PromoteMemberOptions()
                        {
                            LobbyId = this.mLobby.LobbyID,
                            LocalUserId = MatchMakingHelper.LocalUserId,
                            TargetUserId = MatchMakingHelper.GetProductUserIdFromNetworkPlayerID(mNewHostId)
                        };

                        mRunner.Platform.GetLobbyInterface().PromoteMember(promoteOptions, null, OnHostMigrate);
                        EpicState = eEpicState.PendingResult;
                    }
                    break;
                case eEpicState.Complete:
                    {
                        if (LeaveLobbyAfterMigrate)
                        {
                            // Cleanup happens only when the migration was a step towards leaving;
                            // otherwise the lobby object is left as it is.
                            mLobby.Cleanup();
                        }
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

        private void OnHostMigrate(PromoteMemberCallbackInfo callbackInfo)
        {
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
