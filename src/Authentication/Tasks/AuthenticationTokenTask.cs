/*
 * Two-stage sign-in request. On Activate it calls Epic Auth Login, using developer credentials
 * from GlobalOptions or persistent auth, and registers the login-status and auth-expiration
 * notifications. On Auth success it builds an AuthToken as the task result, notifies the owner,
 * and hands the account ID to the inherited ConnectLogin to get a ProductUserId. If Auth fails
 * with InvalidAuth, AuthExpired or AuthInvalidRefreshToken, it retries through the AccountPortal
 * login, and that retry reports back to the same callback. The Auth and Connect callbacks set
 * ResultSuccess or ResultError, and FinalizeState turns mTaskError into the request Status.
 */
using Epic.OnlineServices;
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Authentication;
using System;

using Epic.OnlineServices.Auth;

using static Carbon.Core.Log;
using Epic.OnlineServices.Connect;

namespace Systems.Online.Epic.Authentication.Tasks
{
    class AuthenticationTokenTask : EpicConnectLoginTask
    {
        private AuthToken mAuthToken;

        private readonly System.Action<global::Epic.OnlineServices.Auth.LoginCallbackInfo> mOnLoginCallbackRetrieved;

        private OnLoginStatusChangedCallback mLoginStatusChangedCallback;
        private OnAuthExpirationCallback mAuthExpirationCallback;

        /// <summary>
        /// Both the first login and the AccountPortal retry request these same scopes.
        /// </summary>
        private AuthScopeFlags ScopeFlags => AuthScopeFlags.BasicProfile | AuthScopeFlags.FriendsList | AuthScopeFlags.Presence;


        public AuthenticationTokenTask(EpicRunner runner, System.Action<global::Epic.OnlineServices.Auth.LoginCallbackInfo> onLoginCallbackRetrieved,
            System.Action<global::Epic.OnlineServices.Connect.LoginCallbackInfo> onConnectLoginCallbackRetrieved, System.Action<CreateUserCallbackInfo> onCreateUserCallbackRetrieved,
            OnLoginStatusChangedCallback onLoginStatusChangedCallback, OnAuthExpirationCallback onAuthExpirationCallback) 
            : base(runner, null, onConnectLoginCallbackRetrieved, onCreateUserCallbackRetrieved)
        {
            mOnLoginCallbackRetrieved = onLoginCallbackRetrieved;
            mLoginStatusChangedCallback = onLoginStatusChangedCallback;
            mAuthExpirationCallback = onAuthExpirationCallback;
        }

        /// <summary>
        /// The base constructor assigns mEpicStateHandler to the virtual OnEpicStateChanged, so
        /// state changes for this task are dispatched to this override.
        /// </summary>
        protected override void OnEpicStateChanged(EpicTask<IOnlineSession> task, eEpicState oldState, eEpicState newState)
        {
            switch (newState)
            {
                case eEpicState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;

                case eEpicState.Activate:
                    // The Auth login is started before the notifications are registered; its
                    // result arrives later through OnAuthLoginCallback.
                    AuthLogin();

                    if(mLoginStatusChangedCallback != null)
                    {
                        var loginStatusChangedOptions = new AddNotifyLoginStatusChangedOptions { };
                        mRunner.Platform.GetAuthInterface().AddNotifyLoginStatusChanged(loginStatusChangedOptions, null, mLoginStatusChangedCallback);
                    }

                    if (mAuthExpirationCallback != null)
                    {
                        var notifyAuthExpirationOption = new AddNotifyAuthExpirationOptions { };
                        // The expiration notification is registered on the Connect interface; in
                        // AuthenticationService it is handled by the receiver, which starts a new
                        // Connect login.
                        mRunner.Platform.GetConnectInterface().AddNotifyAuthExpiration(notifyAuthExpirationOption, null, mAuthExpirationCallback);
                    }

                    break;

                case eEpicState.FinalizeState:
                    // The task error is set by any failed Auth or Connect step; if it is null
                    // here, the whole chain succeeded.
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

        protected void AuthLogin()
        {
            var credentials = new global::Epic.OnlineServices.Auth.Credentials();
            // When the developer flag is set, the Id and Token options fall back to null if they
            // are absent.
            if (GlobalOptions.Raw.GetBool("online.eosCredentialsTypeDeveloper", false))
            {
                credentials.Type = LoginCredentialType.Developer;
                credentials.Id = GlobalOptions.Raw.GetValue("online.eosCredentialsId", null);
                credentials.Token = GlobalOptions.Raw.GetValue("online.eosCredentialsToken", null);
            }
            else
            {
                // PersistentAuth reuses a login stored by the Epic SDK from an earlier session,
                // without asking the user.
                credentials.Type = LoginCredentialType.PersistentAuth;
            }

            var options = new global::Epic.OnlineServices.Auth.LoginOptions
            {
                Credentials = credentials,
                ScopeFlags = ScopeFlags,
            };
            mRunner.Platform.GetAuthInterface().Login(options, null, OnAuthLoginCallback);
            EpicState = eEpicState.PendingResult;
        }

        private void OnAuthLoginCallback(global::Epic.OnlineServices.Auth.LoginCallbackInfo callbackInfo)
        {
            if (callbackInfo.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                // The owner is called first, so AuthenticationService has recorded the account ID
                // before the Connect login starts.
                mOnLoginCallbackRetrieved(callbackInfo);
                // The result is set here, before the Connect stage. If ConnectLogin later fails,
                // the task still ends in ResultError with this token as its result.
                mTaskResult = mAuthToken = new AuthToken { LocalUserID = callbackInfo.LocalUserId };
                EpicState = eEpicState.PendingResult;

                // ConnectLogin moves the state either to PendingResult, while it waits for
                // Connect, or straight to ResultError if the user token cannot be copied.
                ConnectLogin(callbackInfo.LocalUserId);
            }
            else if (callbackInfo.ResultCode == global::Epic.OnlineServices.Result.InvalidAuth
                || callbackInfo.ResultCode == global::Epic.OnlineServices.Result.AuthExpired
                || callbackInfo.ResultCode == global::Epic.OnlineServices.Result.AuthInvalidRefreshToken)
            {
                // Example: a stored persistent login has expired, so the result is AuthExpired.
                // The code retries with AccountPortal; when that returns Success, the first branch
                // runs and the Connect stage follows. If the retry returns InvalidAuth again, this
                // branch starts another AccountPortal login.
                var credentials = new global::Epic.OnlineServices.Auth.Credentials();
                credentials.Type = LoginCredentialType.AccountPortal;
                var options = new global::Epic.OnlineServices.Auth.LoginOptions
                {
                    Credentials = credentials,
                    ScopeFlags = ScopeFlags,
                };
                mRunner.Platform.GetAuthInterface().Login(options, null, OnAuthLoginCallback);
                EpicState = eEpicState.PendingResult;
            }
            else
            {
                // Any other result code is logged by its enum name and ends the task with an
                // error.
                Log.Error(Log.Channel.Online, "[EOS] Authentication: AuthLogin error: {0}", Enum.GetName(typeof(Result), callbackInfo.ResultCode));
                mTaskError = EpicError.FailedErr;
                EpicState = eEpicState.ResultError;
            }
        }
    }
}
