// Stands in for the EOS C# SDK user info interface (Epic.OnlineServices.UserInfo).
using System.Collections.Generic;
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.UserInfo
{
    public class QueryUserInfoOptions { public EpicAccountId LocalUserId, TargetUserId; }
    public class CopyUserInfoOptions : QueryUserInfoOptions { }
    public class QueryUserInfoCallbackInfo { public Result ResultCode; public EpicAccountId LocalUserId, TargetUserId; }
    public class UserInfoData { public string DisplayName; }
    public delegate void OnQueryUserInfoCallback(QueryUserInfoCallbackInfo data);

    public sealed class UserInfoInterface
    {
        readonly PlatformInterface mPlatform;
        // Account -> display name, as of this platform's last QueryUserInfo.
        readonly Dictionary<string, string> mCache = new();

        internal UserInfoInterface(PlatformInterface platform) { mPlatform = platform; }

        /// <summary>
        /// In this stub clientData is ignored, unlike the EOS SDK, which returns it in the callback
        /// info's ClientData.
        /// </summary>
        public void QueryUserInfo(QueryUserInfoOptions options, object clientData, OnQueryUserInfoCallback completionDelegate)
        {
            string target = OnlineService.Id(options.TargetUserId) ?? "", name;
            lock (OnlineService.Instance.Lock) { OnlineService.Instance.AccountName.TryGetValue(target, out name); }
            var info = new QueryUserInfoCallbackInfo { ResultCode = name != null ? Result.Success : Result.NotFound, LocalUserId = options.LocalUserId, TargetUserId = options.TargetUserId };
            mPlatform.Post(() =>
            {
                lock (mCache) { mCache[target] = name ?? mCache.GetValueOrDefault(target); }
                completionDelegate?.Invoke(info);
            });
        }

        public Result CopyUserInfo(CopyUserInfoOptions options, out UserInfoData outUserInfo)
        {
            lock (mCache) { outUserInfo = mCache.GetValueOrDefault(OnlineService.Id(options.TargetUserId) ?? "") is string name ? new UserInfoData { DisplayName = name } : null; }
            return outUserInfo == null ? Result.NotFound : Result.Success;
        }
    }
}
