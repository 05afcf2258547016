// Stands in for the EOS C# SDK stats interface (Epic.OnlineServices.Stats).
using System;
using System.Collections.Generic;
using System.Linq;
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.Stats
{
    public class IngestData { public string StatName; public int IngestAmount; }
    public class Stat { public string Name; public int Value; }
    public class QueryStatsOptions { public ProductUserId LocalUserId, TargetUserId; }
    public class IngestStatOptions : QueryStatsOptions { public IngestData[] Stats; }
    public class CopyStatByNameOptions { public ProductUserId TargetUserId; public string Name; }
    public class IngestStatCompleteCallbackInfo { public Result ResultCode; public ProductUserId LocalUserId, TargetUserId; }
    public class OnQueryStatsCompleteCallbackInfo : IngestStatCompleteCallbackInfo { }
    public delegate void OnIngestStatCompleteCallback(IngestStatCompleteCallbackInfo data);
    public delegate void OnQueryStatsCompleteCallback(OnQueryStatsCompleteCallbackInfo data);

    public sealed class StatsInterface
    {
        readonly PlatformInterface mPlatform;
        // Product user -> stat -> value, as of this platform's last QueryStats for that user.
        readonly Dictionary<string, Dictionary<string, int>> mCache = new();
        static OnlineService S => OnlineService.Instance;

        internal StatsInterface(PlatformInterface platform) { mPlatform = platform; }

        static Dictionary<string, int> Stats(string user)
        {
            if (!S.Stats.TryGetValue(user, out var stats)) { S.Stats[user] = stats = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase); }
            return stats;
        }

        // Adds each amount to the target's stat.
        public void IngestStat(IngestStatOptions options, object clientData, OnIngestStatCompleteCallback completionDelegate)
        {
            string target = OnlineService.Id(options.TargetUserId);
            bool valid = target != null && options.Stats != null && options.Stats.All(d => !string.IsNullOrEmpty(d?.StatName));
            // Here any stat name is accepted, and each amount is always added to the stored value.
            // The EOS SDK accepts only stats defined for the product and combines each by its
            // defined aggregation (sum, min, max or latest).
            lock (S.Lock) { if (valid) { Array.ForEach(options.Stats, d => Stats(target)[d.StatName] = Stats(target).GetValueOrDefault(d.StatName) + d.IngestAmount); } }
            var info = new IngestStatCompleteCallbackInfo { ResultCode = valid ? Result.Success : Result.InvalidParameters, LocalUserId = options.LocalUserId, TargetUserId = options.TargetUserId };
            mPlatform.Post(() => completionDelegate?.Invoke(info));
        }

        // Fills this platform's cache, when the callback runs, with the target's stats as they were at the call;
        // InvalidUser when the local user is not logged in on this platform (or has since logged in on another).
        public void QueryStats(QueryStatsOptions options, object clientData, OnQueryStatsCompleteCallback completionDelegate)
        {
            string target = OnlineService.Id(options.TargetUserId);
            Dictionary<string, int> snapshot = null;
            bool here;
            lock (S.Lock)
            {
                here = S.Sessions.GetValueOrDefault(OnlineService.Id(options.LocalUserId) ?? "") == mPlatform;
                snapshot = target == null || !here ? null : new Dictionary<string, int>(Stats(target), StringComparer.OrdinalIgnoreCase);
            }
            var info = new OnQueryStatsCompleteCallbackInfo { ResultCode = target == null ? Result.InvalidParameters : here ? Result.Success : Result.InvalidUser, LocalUserId = options.LocalUserId, TargetUserId = options.TargetUserId };
            mPlatform.Post(() =>
            {
                if (snapshot != null) { lock (mCache) { mCache[target] = snapshot; } }
                completionDelegate?.Invoke(info);
            });
        }

        // A stat never ingested is NotFound.
        public Result CopyStatByName(CopyStatByNameOptions options, out Stat outStat)
        {
            int value = 0;
            lock (mCache) { outStat = mCache.GetValueOrDefault(OnlineService.Id(options.TargetUserId) ?? "")?.TryGetValue(options.Name ?? "", out value) == true ? new Stat { Name = options.Name, Value = value } : null; }
            return outStat == null ? Result.NotFound : Result.Success;
        }
    }
}
