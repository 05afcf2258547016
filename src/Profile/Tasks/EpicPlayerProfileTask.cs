/*
 * Fetches the authenticated player's own Epic user info and turns it into an EpicPlayerProfile.
 * The runner drives the task through state changes. On enqueue it queues itself, and on activation
 * it starts the user info query and waits. The query callback fills in the display name and sets
 * success or error. Finalization hands the profile to the caller's callback and sets the request
 * status.
 */
using System;
using Epic.OnlineServices;
using Systems.Online.Epic.Authentication;
using Epic.OnlineServices.UserInfo;
using Carbon.Core;
using Carbon.Core.Pipeline;
using Carbon.Online.Profile;
using Carbon.Online;

namespace Systems.Online.Epic.Profile.Tasks
{
    class EpicPlayerProfileTask : EpicTask<IPlayerProfile>
    {
        readonly EpicRunner mRunner;
        EpicPlayerProfile mProfile;
        AuthenticationService mAuthenticationService;

        readonly Action<EpicPlayerProfile> mOnProfileRetrieved;
        
        public EpicPlayerProfileTask(EpicRunner runner, Action<EpicPlayerProfile> onProfileRetrieved, AuthenticationService authenticationService)
            : base(null)
        {
            mRunner = runner;
            mEpicStateHandler = OnEpicStateChanged;
            mOnProfileRetrieved = onProfileRetrieved;
            mAuthenticationService = authenticationService;
        }

        protected void OnEpicStateChanged(EpicTask<IPlayerProfile> task, eEpicState oldState, eEpicState newState)
        {
            switch (newState)
            {
                case eEpicState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;
                case eEpicState.Activate:
                    {
                        var options = new QueryUserInfoOptions();
                        options.LocalUserId = mAuthenticationService.accountId;
                        // Local and target user are the same account, so this queries the player's
                        // own info.
                        options.TargetUserId = mAuthenticationService.accountId;

                        mProfile = new EpicPlayerProfile(mAuthenticationService.accountId);

                        mRunner.Platform.GetUserInfoInterface().QueryUserInfo(options, null, onQueryUserInfoCallback);
                        // The task result is this same profile object, set before the query
                        // completes; the callback fills in its display name later.
                        mTaskResult = mProfile;
                        EpicState = eEpicState.PendingResult;
                    }
                    break;
                case eEpicState.FinalizeState:
                    // The profile is handed over on error too, so the receiver may get one with an
                    // empty display name.
                    mOnProfileRetrieved(mProfile);

                    if (mTaskError != null)
                        this.Status = RequestStatus.Error;
                    else
                        this.Status = RequestStatus.Complete;
                    break;
            }
        }

        private void onQueryUserInfoCallback(QueryUserInfoCallbackInfo callbackInfo)
        {
            if (callbackInfo.ResultCode == global::Epic.OnlineServices.Result.Success)
            {
                CopyUserInfoOptions copyOptions = new CopyUserInfoOptions();
                copyOptions.LocalUserId = callbackInfo.LocalUserId;
                copyOptions.TargetUserId = callbackInfo.TargetUserId;

                UserInfoData userInfo = new UserInfoData();

                // CopyUserInfo reads the data the query fetched; its result separately decides
                // success or error.
                Result result = mRunner.Platform.GetUserInfoInterface().CopyUserInfo(copyOptions, out userInfo);
                if (result == global::Epic.OnlineServices.Result.Success)
                {
                    mProfile.DisplayName = userInfo.DisplayName;
                    EpicState = eEpicState.ResultSuccess;
                }
                else
                {
                    mTaskError = EpicError.FailedErr;
                    EpicState = eEpicState.ResultError;
                    Carbon.Core.Log.Error(Systems.Debugging.Channel.Network, "onQueryUserInfoCallback CopyUserInfo error code: {0}", result);
                }
            }
            else
            {
                Carbon.Core.Log.Error(Systems.Debugging.Channel.Network, "onQueryUserInfoCallback error code: {0}", callbackInfo.ResultCode);
                // A failed query goes through the base error handling with the numeric result
                // code, rather than setting the state here.
                OnError((int)callbackInfo.ResultCode);
            }
        }
    }
}
