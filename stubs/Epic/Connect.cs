// Stands in for the EOS C# SDK connect interface (Epic.OnlineServices.Connect): product users.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.Connect
{
    public enum ExternalCredentialType { Epic }
    public class Credentials { public string Token; public ExternalCredentialType Type; }
    public class LoginOptions { public Credentials Credentials; }
    public class CreateUserOptions { public ContinuanceToken ContinuanceToken; }
    public class AddNotifyAuthExpirationOptions { }
    public class CreateUserCallbackInfo { public Result ResultCode; public ProductUserId LocalUserId; }
    public class LoginCallbackInfo : CreateUserCallbackInfo { public ContinuanceToken ContinuanceToken; }
    public class AuthExpirationCallbackInfo { public ProductUserId LocalUserId; }
    public delegate void OnLoginCallback(LoginCallbackInfo data);
    public delegate void OnCreateUserCallback(CreateUserCallbackInfo data);
    public delegate void OnAuthExpirationCallback(AuthExpirationCallbackInfo data);

    public sealed class ConnectInterface
    {
        readonly PlatformInterface mPlatform;
        readonly Notifier<AuthExpirationCallbackInfo> mAuthExpiration = new();
        // Product user -> when its expiration notice is due: after 80% of the login's lifetime, in seconds from
        // EOS_CONNECT_LOGIN_LIFETIME (an hour when unset). A new login renews it.
        readonly Dictionary<string, DateTime> mNoticeDue = new();

        internal ConnectInterface(PlatformInterface platform) { mPlatform = platform; }

        // Called under the service lock: the user is logged in on this platform for a new lifetime.
        Result Begin(string user, CreateUserCallbackInfo info)
        {
            string setting = Environment.GetEnvironmentVariable("EOS_CONNECT_LOGIN_LIFETIME");
            double lifetime = double.TryParse(setting, NumberStyles.Float, CultureInfo.InvariantCulture, out double s) && s > 0 ? s : 3600;
            OnlineService.Instance.Sessions[user] = mPlatform;
            // The SDK sends this notice about ten minutes before expiry, not at a share of the
            // lifetime.
            lock (mNoticeDue) { mNoticeDue[user] = DateTime.UtcNow.AddSeconds(lifetime * 0.8); }
            info.LocalUserId = new ProductUserId(user);
            return Result.Success;
        }

        // An Epic access token gives its account's product user, or InvalidUser and a token to create one with.
        public void Login(LoginOptions options, object clientData, OnLoginCallback completionDelegate)
        {
            var info = new LoginCallbackInfo { ResultCode = Result.InvalidAuth };
            OnlineService s = OnlineService.Instance;
            lock (s.Lock)
            {
                // Only access tokens issued by AuthInterface.Login in this stub are accepted,
                // where the SDK verifies them with its online service.
                if (options.Credentials?.Type == ExternalCredentialType.Epic && s.AccountByToken.TryGetValue(options.Credentials.Token ?? "", out string account))
                {
                    info.ResultCode = s.ProductUser.TryGetValue(account, out string user) ? Begin(user, info) : Result.InvalidUser;
                    info.ContinuanceToken = user == null ? new ContinuanceToken { AccountId = account } : null;
                }
            }
            mPlatform.Post(() => completionDelegate?.Invoke(info));
        }

        public void CreateUser(CreateUserOptions options, object clientData, OnCreateUserCallback completionDelegate)
        {
            var info = new CreateUserCallbackInfo { ResultCode = Result.InvalidParameters };
            string account = options.ContinuanceToken?.AccountId;
            OnlineService s = OnlineService.Instance;
            lock (s.Lock)
            {
                if (account != null && !s.ProductUser.ContainsKey(account)) { s.ProductUser[account] = EosId.NewId(); }
                info.ResultCode = account != null ? Begin(s.ProductUser[account], info) : info.ResultCode;
            }
            mPlatform.Post(() => completionDelegate?.Invoke(info));
        }

        public ulong AddNotifyAuthExpiration(AddNotifyAuthExpirationOptions options, object clientData, OnAuthExpirationCallback notification)
            => mAuthExpiration.Add(notification == null ? null : notification.Invoke);

        internal void CheckExpiration()
        {
            List<string> due;
            lock (mNoticeDue)
            {
                due = mNoticeDue.Where(kv => kv.Value <= DateTime.UtcNow).Select(kv => kv.Key).ToList();
                due.ForEach(u => mNoticeDue.Remove(u));
            }
            due.ForEach(u => mAuthExpiration.Raise(new AuthExpirationCallbackInfo { LocalUserId = new ProductUserId(u) }));
        }
    }
}
