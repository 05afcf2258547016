/*
 * Drives Epic sign-in in two stages: first Epic Auth gives an EpicAccountId, then EOS Connect
 * gives a ProductUserId. AuthenticateSession builds an AuthenticationTokenTask wired to this
 * service's callbacks and to the notification receiver's status and expiration handlers. The Auth
 * callback stores the account ID and forwards it to the receiver, so a later re-login after auth
 * expiry can reuse it. Both the Connect-login and the create-user callbacks end in
 * OnConnectLoginFinished, which stores and logs the ProductUserId and then raises
 * mOnAuthenticationTaskFinish. Both IDs stay null until their callbacks have run.
 */
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Authentication;
using Systems.Online.Epic.Authentication.Tasks;
using Epic.OnlineServices;
using Epic.OnlineServices.Platform;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using Epic.OnlineServices.Achievements;
using Carbon.Online.Inventory.Attributes;
using Epic.OnlineServices.UserInfo;

namespace Systems.Online.Epic.Authentication
{
    class AuthenticationService : ServiceProxy, IAuthenticationService
    {
        /// <summary>
        /// Raised once a ProductUserId is known, including after a re-login caused by auth expiry;
        /// it may be left null, in which case nothing is raised.
        /// </summary>
        public OnAuthenticationTaskFinishCallBack mOnAuthenticationTaskFinish;
        public delegate void OnAuthenticationTaskFinishCallBack(AuthenticationService authenticationService);

        public EpicAccountId accountId { get; private set; }
        public ProductUserId productUserId { get; private set; }

        private EpicAuthenticationNotificationReceiver mEpicNotificationReceiver;

        public AuthenticationService(EpicRunner runner) : base(runner, "authentication")
        {
            accountId = null;
            productUserId = null;
            // The receiver gets the same Connect and create-user handlers, so a re-login it starts
            // after auth expiry also updates productUserId and raises the finish callback.
            mEpicNotificationReceiver = new EpicAuthenticationNotificationReceiver(Runner, OnConnectLoginCallbackRetrieved, OnCreateUserCallbackRetrieved);
        }

        public IRequest<IOnlineSession> AuthenticateSession(IAuthenticationClaim token)
        {
            // Each call builds a new task. The claim argument is not used; the credentials are
            // chosen inside the task from GlobalOptions.
            return new AuthenticationTokenTask(Runner, OnLoginCallbackRetrieved, OnConnectLoginCallbackRetrieved, OnCreateUserCallbackRetrieved,
                mEpicNotificationReceiver.OnLoginStatusChangedCallback, mEpicNotificationReceiver.OnAuthExpirationCallback);
        }

        private void OnLoginCallbackRetrieved(global::Epic.OnlineServices.Auth.LoginCallbackInfo callback)
        {
            accountId = callback.LocalUserId;
            // The receiver keeps its own copy of the account ID, which it needs to start a Connect
            // login when the auth-expiration notification fires.
            mEpicNotificationReceiver.OnLoginCallbackRetrieved(callback);

            // EOS IDs expose their string form through an out parameter, not through a return
            // value.
            accountId.ToString(out var result);
            Log.Write(Log.Channel.Online | Log.Channel.Info, $"[EOS] AccountId {result}");
        }

        private void OnConnectLoginCallbackRetrieved(global::Epic.OnlineServices.Connect.LoginCallbackInfo callback)
        {
            OnConnectLoginFinished(callback.LocalUserId);
        }

        private void OnCreateUserCallbackRetrieved(CreateUserCallbackInfo callback)
        {
            OnConnectLoginFinished(callback.LocalUserId);
        }

        /// <summary>
        /// Shared end point for both ways of getting a ProductUserId: an existing user logging in,
        /// or a user just created from a continuance token.
        /// </summary>
        private void OnConnectLoginFinished(ProductUserId localUserId)
        {
            productUserId = localUserId;

            productUserId.ToString(out var result);
            Log.Write(Log.Channel.Online | Log.Channel.Info, $"[EOS] ProductUserId {result}");

            if (mOnAuthenticationTaskFinish != null)
            {
                mOnAuthenticationTaskFinish(this);
            }
        }
    }
}
