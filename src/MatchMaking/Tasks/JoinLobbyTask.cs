/*
 * Joins the lobby described by an EpicLobbyBeacon. Activate asks the Epic lobby interface to join
 * using the beacon's details handle, then waits. OnLobbyJoin wraps the joined lobby in an
 * EpicGameLobby, leaves again if the beacon reports it is not joinable, and sets the result state.
 * FinalizeState passes a successful lobby to the caller's callback.
 */
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices.Lobby;
using System;

using Carbon.Core.StateMachine;
using Carbon.Core;
using Systems.Online.Epic.Network;

namespace Systems.Online.Epic.MatchMaking.Tasks
{
    class JoinLobbyTask : MatchMakingTask<ILobbySession>
    {
        INetworkService mNetworkService = null;

        Action<EpicGameLobby> mOnJoined = null;
        EpicLobbyBeacon mLobbyBeacon = null;
        EpicGameLobby mLobbySession = null;

        public JoinLobbyTask(INetworkService netService, EpicOnlineMatchMakingHelper matchmakingHelper,
            ILobbyBeacon lobby, Action<EpicGameLobby> lobbyJoined) : base(matchmakingHelper)
        {
            mNetworkService = netService;
            mOnJoined = lobbyJoined;
            // Activate needs an EpicLobbyBeacon here, because it reads the beacon's
            // LobbyDetailsHandle.
            mLobbyBeacon = lobby as EpicLobbyBeacon;
        }

        protected override void OnEpicStateChanged(EpicTask<ILobbySession> task, eEpicState oldState, eEpicState newState)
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
                        JoinLobbyOptions joinOptions = new JoinLobbyOptions(){
                            LobbyDetailsHandle = this.mLobbyBeacon.LobbyDetailsHandle,
                            LocalUserId = MatchMakingHelper.LocalUserId,
                            PresenceEnabled = true };

                        mRunner.Platform.GetLobbyInterface().JoinLobby(joinOptions, null, OnLobbyJoin);
                        EpicState = eEpicState.PendingResult;
                    }
                    break;
                case eEpicState.Complete:
                    {
                        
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
                            if (mTaskResult != null)
                            {
                                // The callback runs only when there is no error and a lobby was
                                // stored, never on failure.
                                mOnJoined((EpicGameLobby)mTaskResult);
                            }
                            Status = RequestStatus.Success;
                        }
                    }
                    break;
            }
        }

        private void OnLobbyJoin(JoinLobbyCallbackInfo callbackInfo)
        {
            if (callbackInfo.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                // The session is built and initialized, with team ID -1, before the joinable
                // check, so that it can be used to leave again if the check fails.
                mLobbySession = new EpicGameLobby(mLobbyBeacon);
                mLobbySession.Initialize(mNetworkService, -1);
                if (!mLobbyBeacon.CheckLobbyJoinable())
                {
                    // Clearing the result keeps FinalizeState from handing this lobby to the
                    // caller. The error state is set before Leave is called.
                    mTaskResult = null;
                    mTaskError = EpicError.FailedErr;
                    EpicState = eEpicState.ResultError;
                    mLobbySession.Leave();
                    return;
                }
                mTaskResult = mLobbySession;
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
