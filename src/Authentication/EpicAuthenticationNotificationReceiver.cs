/*
 * Keeps the Epic account ID from the last Auth login and reacts to EOS notifications. When auth
 * expires, it starts a new EpicConnectLoginTask for that account and passes it the callbacks
 * supplied at construction, so the new ProductUserId reaches the owner. Login-status changes are
 * received but have no effect.
 */
using Epic.OnlineServices;
using Epic.OnlineServices.Auth;
using Epic.OnlineServices.Connect;
using System;
using static Carbon.Core.Log;
using Systems.Online.Epic.Authentication.Tasks;

namespace Systems.Online.Epic.Authentication
{
    class EpicAuthenticationNotificationReceiver
    {
        public EpicAccountId accountId { get; set; }
        /// <summary>
        /// Required to build and run the Connect login task when auth expires.
        /// </summary>
        private EpicRunner mRunner;
        private readonly Action<global::Epic.OnlineServices.Connect.LoginCallbackInfo> mOnConnectLoginCallbackRetrieved;
        private readonly Action<CreateUserCallbackInfo> mOnCreateUserCallbackRetrieved;

        public EpicAuthenticationNotificationReceiver(EpicRunner runner, 
            Action<global::Epic.OnlineServices.Connect.LoginCallbackInfo> onConnectLoginCallbackRetrieved, 
            Action<CreateUserCallbackInfo> onCreateUserCallbackRetrieved)
        {
            accountId = null;
            mRunner = runner;
            mOnConnectLoginCallbackRetrieved = onConnectLoginCallbackRetrieved;
            mOnCreateUserCallbackRetrieved = onCreateUserCallbackRetrieved;
        }

        public void OnLoginCallbackRetrieved(global::Epic.OnlineServices.Auth.LoginCallbackInfo data)
        {
            accountId = data.LocalUserId;
        }

        /// <summary>
        /// Registered as the login-status notification handler; its body is empty, so status
        /// changes are ignored.
        /// </summary>
        public void OnLoginStatusChangedCallback(LoginStatusChangedCallbackInfo data)
        {
        }

        public void OnAuthExpirationCallback(AuthExpirationCallbackInfo data)
        {
            // Precondition: OnLoginCallbackRetrieved must already have set accountId. Otherwise
            // the task is created with a null account.
            var connectLoginTask = new EpicConnectLoginTask(mRunner, accountId, mOnConnectLoginCallbackRetrieved, mOnCreateUserCallbackRetrieved);
            connectLoginTask.Execute();
        }

    }
}
