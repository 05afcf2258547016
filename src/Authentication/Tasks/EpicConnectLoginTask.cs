/*
 * Exchanges an Epic Auth access token for an EOS Connect ProductUserId. It is used on its own for
 * a re-login after auth expiry, and as the base class of AuthenticationTokenTask. State changes
 * drive it: Enqueue puts it on the runner, Activate runs ConnectLogin, the callbacks set
 * ResultSuccess or ResultError, and FinalizeState turns mTaskError into the request Status. If
 * Connect answers InvalidUser, it creates a product user from the continuance token. The owner
 * learns the ProductUserId only through the two callbacks passed in; this class never sets the
 * task result.
 */
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Authentication;
using System;
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using static Carbon.Core.Log;
using Carbon.Online.Market;
using Carbon.Online.Market.Attributes;

namespace Systems.Online.Epic.Authentication.Tasks
{
    class EpicConnectLoginTask : EpicTask<IOnlineSession>
    {
        /// <summary>
        /// Protected so the derived Auth task can reach the platform interfaces and the queue.
        /// </summary>
        protected EpicRunner mRunner;
        private EpicAccountId mAccountId;

        private readonly System.Action<global::Epic.OnlineServices.Connect.LoginCallbackInfo> mOnConnectLoginCallbackRetrieved;
        private readonly System.Action<CreateUserCallbackInfo> mOnCreateUserCallbackRetrieved;

        public EpicConnectLoginTask(EpicRunner runner, EpicAccountId accountId, 
            System.Action<global::Epic.OnlineServices.Connect.LoginCallbackInfo> onConnectLoginCallbackRetrieved, System.Action<CreateUserCallbackInfo> onCreateUserCallbackRetrieved) 
            : base(null)
        {
            mRunner = runner;
            // The handler is bound to a virtual method, so a subclass override receives every
            // state change.
            mEpicStateHandler = OnEpicStateChanged;
            mAccountId = accountId;
            mOnConnectLoginCallbackRetrieved = onConnectLoginCallbackRetrieved;
            mOnCreateUserCallbackRetrieved = onCreateUserCallbackRetrieved;
        }

        protected virtual void OnEpicStateChanged(EpicTask<IOnlineSession> task, eEpicState oldState, eEpicState newState)
        {
            switch (newState)
            {
                case eEpicState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;

                case eEpicState.Activate:
                    ConnectLogin(mAccountId);

                    break;

                case eEpicState.FinalizeState:
                    if (mTaskError != null)
                    {
                        Status = RequestStatus.Error;
                    }
                    else
                    {
                        Status = RequestStatus.Success;
                    }
                    break;
                case eEpicState.Complete:
                    break;
            }
        }

        protected void ConnectLogin(EpicAccountId localUserId)
        {
            var copyUserAuthTokenOption = new CopyUserAuthTokenOptions();
            global::Epic.OnlineServices.Auth.Token userAuthToken = new global::Epic.OnlineServices.Auth.Token();
            // Copies the current Auth token for the account. If the copy fails, for example
            // because the account is not logged in, the task goes straight to ResultError.
            if (mRunner.Platform.GetAuthInterface().CopyUserAuthToken(copyUserAuthTokenOption, localUserId, out userAuthToken) == global::Epic.OnlineServices.Result.Success)
            {
                var credentials = new global::Epic.OnlineServices.Connect.Credentials();
                credentials.Token = userAuthToken.AccessToken;
                // Connect accepts the Epic Auth access token as an external credential of type
                // Epic.
                credentials.Type = ExternalCredentialType.Epic;

                var options = new global::Epic.OnlineServices.Connect.LoginOptions
                {
                    Credentials = credentials,
                };

                object clientData = new object();
                mRunner.Platform.GetConnectInterface().Login(options, clientData, OnConnectLoginCallback);
                EpicState = eEpicState.PendingResult;
            }
            else
            {
                mTaskError = EpicError.FailedErr;
                EpicState = eEpicState.ResultError;
            }
        }

        private void OnConnectLoginCallback(global::Epic.OnlineServices.Connect.LoginCallbackInfo data)
        {
            // The owner's callback runs before the state change, so the ProductUserId is stored
            // before the task finishes.
            if (data.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                mOnConnectLoginCallbackRetrieved(data);
                EpicState = eEpicState.ResultSuccess;
            }
            else if (data.ResultCode == global::Epic.OnlineServices.Result.InvalidUser)
            {
                // InvalidUser means Connect has no product user for this Epic account yet. The
                // continuance token lets CreateUser make one. The state is not changed here, so
                // the task stays in PendingResult until OnCreateUserCallback runs.
                var options = new CreateUserOptions()
                {
                    ContinuanceToken = data.ContinuanceToken,
                };
                mRunner.Platform.GetConnectInterface().CreateUser(options, null, OnCreateUserCallback);
            }
            else
            {
                // Any other Connect result code is logged by name and fails the task.
                Log.Error(Log.Channel.Online, "[EOS] Authentication: ConnectLogin error: {0}", Enum.GetName(typeof(Result), data.ResultCode));
                mTaskError = EpicError.FailedErr;
                EpicState = eEpicState.ResultError;
            }
        }

        private void OnCreateUserCallback(global::Epic.OnlineServices.Connect.CreateUserCallbackInfo data)
        {
            // Only a successful creation reports the new ProductUserId to the owner; every other
            // result code fails the task.
            if (data.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                mOnCreateUserCallbackRetrieved(data);
                EpicState = eEpicState.ResultSuccess;
            }
            else
            {
                Log.Error(Log.Channel.Online, "[EOS] Authentication: CreateUser error: {0}", Enum.GetName(typeof(Result), data.ResultCode));
                mTaskError = EpicError.FailedErr;
                EpicState = eEpicState.ResultError;
            }
        }
    }
}
