/*
 * Loads a player's integer statistics from the Epic stats interface and provides the statistics
 * service that requests, updates and publishes them. StatisticsService is bound to an attribute
 * database, which supplies the statistic attributes and a map from attribute ID to online stat
 * name. RetrievePlayerStats builds a GetPlayerStatsTask, and that task's completion calls
 * OnPlayerStatsRetrieved. OnPlayerStatsRetrieved fills an EpicPlayerStatistics through Load and
 * queues it, and Update later passes one queued set per call to OnPlayerStatisticsUpdated
 * subscribers. UpdatePlayerStats sends values through UpdatePlayerStatsTask and, on success,
 * starts a new retrieval so subscribers receive the stored values.
 */
using Carbon.Core.Services;
using Carbon.Online;
using Carbon.Online.Statistics;
using Systems.Online.Epic.Statistics.Tasks;
using System.Collections.Generic;
using Carbon.Attributes;
using Epic.OnlineServices;
using Stats = Epic.OnlineServices.Stats;

namespace Systems.Online.Epic.Statistics
{
    /// <summary>
    /// Holds one snapshot of a player's statistics, keyed by the name used for the Epic lookup;
    /// every Load clears the dictionary and refills it.
    /// </summary>
    internal class EpicPlayerStatistics : IPlayerStatistics
    {
        private Dictionary<string, IStatistic> mStatistics;
        /// <summary>
        /// Attributes that decide which statistics Load reads; only those whose value type is
        /// Integer produce entries.
        /// </summary>
        private IEnumerable<StatisticAttribute> mStatisticAttributes;
        private global::Epic.OnlineServices.Platform.PlatformInterface mEpicPlatform;
        internal Dictionary<string, IStatistic> StatisticsLookup => mStatistics;

        /// <summary>
        /// Value holder for one integer statistic; Id is the Epic stat name or, for an attribute
        /// without one, the attribute ID as text.
        /// </summary>
        public class Statistic : IIntegerStatistic
        {
            public string Id { get; set; }
            public StatisticUsageType Usage { get; set; }
            public int Value { get; set; }
            public StatisticValueType ValueType => StatisticValueType.Integer;

            public override string ToString()
            {
                return $"Epic Stat({Id}:{Value})";
            }
        }

        public IEnumerable<IStatistic> Statistics => mStatistics.Values;

        public EpicPlayerStatistics(IEnumerable<StatisticAttribute> statisticAttributes, global::Epic.OnlineServices.Platform.PlatformInterface platformInterface)
        {
            mStatistics = new Dictionary<string, IStatistic>();
            mStatisticAttributes = statisticAttributes;
            mEpicPlatform = platformInterface;
        }

        /// <summary>
        /// Copies each integer stat for usrId from the SDK's local stats cache, which
        /// GetPlayerStatsTask fills through QueryStats before this runs. It returns false if any
        /// single copy failed, but a failed stat is still added with value 0, so each integer
        /// attribute gets one entry. Attributes of other value types are skipped. Resolved names
        /// must be unique, because Dictionary.Add throws on a repeated key.
        /// </summary>
        public bool Load(ProductUserId usrId)
        {
            bool success = true;
            mStatistics.Clear();
            foreach (var sa in mStatisticAttributes)
            {
                switch (sa.ValueType)
                {
                    case StatisticValueType.Integer:
                        StatisticUsageType usageType = StatisticUsageType.Online;
                        string statName = sa.OnlineStatName;

                        // An attribute without an online stat name is looked up by its ID as text,
                        // so ID 12 is queried as "12", and it is marked Anonymous instead of
                        // Online.
                        if (string.IsNullOrEmpty(statName))
                        {
                            statName = sa.ID.ToString();
                            usageType = StatisticUsageType.Anonymous;
                        }

                        // build the query options
                        Stats.CopyStatByNameOptions copyStatByNameOptions = new Stats.CopyStatByNameOptions()
                        {
                            TargetUserId = usrId,
                            Name = statName
                        };

                        // attempt to query the stat
                        int value = 0;
                        Stats.Stat stat = null;
                        var statResult = mEpicPlatform.GetStatsInterface().CopyStatByName(copyStatByNameOptions, out stat);

                        // check if stat query was successful, handle if not.
                        if (statResult != Result.Success)
                        {
                            // The failure is only recorded; the loop continues so the remaining
                            // stats still load.
                            success = false;
                        }
                        else // else set the stat
                        {
                            value = stat.Value;
                        }
                        mStatistics.Add(statName, new Statistic { Id = statName, Value = value, Usage = usageType });
                        break;
                }
            }
            return success;
        }
    }

    /// <summary>
    /// Epic-backed statistics service: player stat retrieval and upload go through Epic tasks on
    /// the runner, and loaded results are queued until Update raises them.
    /// </summary>
    internal class StatisticsService : ServiceProxy, IStatisticsService, IUse<IAttributeDatabase>
    {
        public event OnPlayerStatisticsUpdated OnPlayerStatisticsUpdated = (s) => { };
        public event OnPlayerLeaderboardReceived OnPlayerLeaderboardReceived = (s) => { };

        /// <summary>
        /// Loaded statistic sets waiting for Update to raise them, in arrival order.
        /// </summary>
        private Queue<IPlayerStatistics> mChangedStatistics;
        private IEnumerable<StatisticAttribute> mStatisticAttributes;
        /// <summary>
        /// Maps attribute ID text to online stat name and is handed to UpdatePlayerStatsTask; Bind
        /// fills it only for attributes that have an online name.
        /// </summary>
        private Dictionary<string, string> mRefIdToOnlineNameLookup;
        private Authentication.AuthenticationService mAuthService;
        /// <summary>
        /// True until the first retrieval callback gets past its check; this lets the first result
        /// through even if it failed.
        /// </summary>
        private bool isFirstRetrieved;

        public StatisticsService(EpicRunner runner, Authentication.AuthenticationService authService) : base(runner, "statistics")
        {
            mChangedStatistics = new Queue<IPlayerStatistics>();
            mAuthService = authService;
            isFirstRetrieved = true;
            mRefIdToOnlineNameLookup = new Dictionary<string, string>();
        }

        /// <summary>
        /// Raises at most one queued set per call, so two retrievals that finish close together are
        /// reported over two calls.
        /// </summary>
        public void Update()
        {
            if (mChangedStatistics.Count > 0)
            {
                var stats = mChangedStatistics.Dequeue();

                OnPlayerStatisticsUpdated(stats.Statistics);
            }
        }

        public void Stop() { }

        public IRequest<EmptyResponse> UpdatePlayerLeaderboard(string leaderboardId, int score, int[] details)
        {
            return new UnimplementedTask<EmptyResponse>();
        }

        public IRequest<IPlayerLeaderboard> GetPlayerLeaderboard(string leaderboardId, int startPosition, int entryCount, bool friendsOnly)
        {
            return new UnimplementedTask<IPlayerLeaderboard>();
        }

        public IRequest<IPlayerLeaderboard> GetPlayerLeaderboardAround(string userId, string leaderboardId, int entryCount, bool friendsOnly)
        {
            return new UnimplementedTask<IPlayerLeaderboard>();

        }

        /// <summary>
        /// Each call builds a new task, which does nothing until the returned request is executed.
        /// It passes the attributes from the last Bind, which are null before Bind and after
        /// Unbind.
        /// </summary>
        public IRequest<IPlayerStatistics> RetrievePlayerStats()
        {
            return new GetPlayerStatsTask(Runner, mAuthService, mStatisticAttributes, OnPlayerStatsRetrieved);
        }

        public string GetLeaderboardID(RankMatchRegion matchRegion, RankMatchType matchType)
        {
            return string.Empty;
        }

        public string GetLeaderboardID(RankMatchRegion matchRegion, RankMatchFaction matchFaction)
        {
            return string.Empty;
        }

        public RankMatchRegion GetPlayerMatchRegion()
        {
            return RankMatchRegion.NA;
        }

        public void ActivateGameOverlayToUser(string strPage, string userId)
        {

        }

        public uint GetServerTime()
        {
            return 0;
        }


        public int[] GetPlayerLeaderboardDetails(IPlayerLeaderboard playerleaderboard)
        {
            return null;
        }

        /// <summary>
        /// A failed retrieval is dropped, except the very first one. The first is still loaded,
        /// with values that can't be copied reading as 0, and queued so subscribers get an initial
        /// set. The flag clears after any retrieval that gets past the check.
        /// </summary>
        private void OnPlayerStatsRetrieved(EpicPlayerStatistics stats, bool isSuccess)
        {
            if (!isSuccess && !isFirstRetrieved)
            {
                return;
            }

            stats.Load(mAuthService.productUserId);
            mChangedStatistics.Enqueue(stats);
            isFirstRetrieved = false;
        }

        public IRequest<EmptyResponse> UpdatePlayerStats(IEnumerable<IStatistic> statUpdates)
        {
            return new UpdatePlayerStatsTask(Runner, mAuthService, statUpdates, mRefIdToOnlineNameLookup, OnStatIngestComplete);
        }

        /// <summary>
        /// A successful upload immediately starts and executes a new retrieval, so the stored
        /// values reach subscribers through the usual queue and Update path.
        /// </summary>
        private void OnStatIngestComplete(bool isSuccess)
        {
            if (isSuccess)
            {
                RetrievePlayerStats().Execute();
            }
        }

        /// <summary>
        /// Disabled attributes are included, so they are loaded and mapped as well. Add throws if
        /// two attributes with online names share an ID.
        /// </summary>
        void IUse<IAttributeDatabase>.Bind(IAttributeDatabase service)
        {
            mStatisticAttributes = service.GetAll<StatisticAttribute>(includeDisabled: true);
            foreach (StatisticAttribute sa in mStatisticAttributes)
            {
                if (!string.IsNullOrEmpty(sa.OnlineStatName))
                {
                    mRefIdToOnlineNameLookup.Add(sa.ID.ToString(), sa.OnlineStatName);
                }
            }
        }

        void IUse<IAttributeDatabase>.Unbind(IAttributeDatabase service)
        {
            mStatisticAttributes = null;
        }

        public IRequest<EmptyResponse> SetAchievement(string achievementID)
        {
            return new UnimplementedTask<EmptyResponse>();
        }
    }
}
