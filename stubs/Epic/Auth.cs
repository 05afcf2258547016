// Stands in for the EOS C# SDK sign-in interface (Epic.OnlineServices.Auth).
using System;
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.Auth
{
    public enum LoginCredentialType { PersistentAuth, Developer, AccountPortal }

    [Flags]
    public enum AuthScopeFlags { BasicProfile = 1, FriendsList = 2, Presence = 4 }

    public class Credentials { public string Id, Token; public LoginCredentialType Type; }
    public class LoginOptions { public Credentials Credentials; public AuthScopeFlags ScopeFlags; }
    public class LoginCallbackInfo { public Result ResultCode; public EpicAccountId LocalUserId; }
    public class LoginStatusChangedCallbackInfo { public EpicAccountId LocalUserId; public LoginStatus CurrentStatus; }
    public class Token { public string AccessToken; }
    public class CopyUserAuthTokenOptions { }
    public class AddNotifyLoginStatusChangedOptions { }
    public delegate void OnLoginCallback(LoginCallbackInfo data);
    public delegate void OnLoginStatusChangedCallback(LoginStatusChangedCallbackInfo data);

    public sealed class AuthInterface
    {
        readonly PlatformInterface mPlatform;
        readonly Notifier<LoginStatusChangedCallbackInfo> mLoginStatusChanged = new();
        // The signed-in account and its access token; mStored is what PersistentAuth signs in again.
        string mAccount, mToken, mStored;

        internal AuthInterface(PlatformInterface platform) { mPlatform = platform; }

        // Developer: Id is the tool's address, Token the account name (same name, same account). AccountPortal needs a browser.
        public void Login(LoginOptions options, object clientData, OnLoginCallback completionDelegate)
        {
            Credentials c = options.Credentials;
            OnlineService s = OnlineService.Instance;
            bool persistent = c?.Type == LoginCredentialType.PersistentAuth, portal = c?.Type == LoginCredentialType.AccountPortal;
            // AccountPortal always gets Canceled here, where the SDK opens a browser sign-in.
            var info = new LoginCallbackInfo { ResultCode = portal ? Result.Canceled : persistent ? Result.InvalidAuth : Result.InvalidParameters };
            // PersistentAuth reuses only the account last signed in through this AuthInterface,
            // held in memory, unlike the SDK's refresh token saved on the device.
            string account = persistent ? mStored : null;
            lock (s.Lock)
            {
                // Developer sign-in never contacts the tool at Id: any non-empty Id works, and a
                // new name makes a new account.
                if (c?.Type == LoginCredentialType.Developer && !string.IsNullOrEmpty(c.Id) && !string.IsNullOrEmpty(c.Token) && !s.AccountByName.TryGetValue(c.Token, out account))
                {
                    s.AccountByName[c.Token] = account = EosId.NewId();
                    s.AccountName[account] = c.Token;
                }
                if (account != null)
                {
                    mAccount = mStored = account;
                    s.AccountByToken[mToken = EosId.NewId()] = account;
                    info.ResultCode = Result.Success;
                    info.LocalUserId = new EpicAccountId(account);
                }
            }
            mPlatform.Post(() => completionDelegate?.Invoke(info));
            var status = new LoginStatusChangedCallbackInfo { LocalUserId = info.LocalUserId, CurrentStatus = LoginStatus.LoggedIn };
            if (account != null) { mPlatform.Post(() => mLoginStatusChanged.Raise(status)); }
        }

        public Result CopyUserAuthToken(CopyUserAuthTokenOptions options, EpicAccountId localUserId, out Token outUserAuthToken)
        {
            string account = OnlineService.Id(localUserId);
            outUserAuthToken = account != null && account == mAccount ? new Token { AccessToken = mToken } : null;
            return account == null ? Result.InvalidParameters : outUserAuthToken == null ? Result.NotFound : Result.Success;
        }

        public ulong AddNotifyLoginStatusChanged(AddNotifyLoginStatusChangedOptions options, object clientData, OnLoginStatusChangedCallback notification)
            => mLoginStatusChanged.Add(notification == null ? null : notification.Invoke);
    }
}
