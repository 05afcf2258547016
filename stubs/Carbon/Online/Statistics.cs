// Stand-in for the Carbon engine's statistics service interfaces and statistic attribute: written from their callers.
using System.Collections.Generic;
using Carbon.Attributes;

namespace Carbon.Online.Statistics
{
    public enum StatisticUsageType
    {
        Online,
        Anonymous,
        Replacement,
    }

    public enum StatisticValueType
    {
        Integer,
        Float,
    }

    public enum RankMatchRegion
    {
        NA,
        EU,
    }

    public enum RankMatchType
    {
        Solo,
        Team,
    }

    public enum RankMatchFaction
    {
        None,
    }

    public class StatisticAttribute
    {
        public Suid ID { get; set; }
        public string OnlineStatName { get; set; }
        public StatisticValueType ValueType { get; set; }
    }

    public interface IStatistic
    {
        string Id { get; }
        StatisticUsageType Usage { get; }
        StatisticValueType ValueType { get; }
    }

    public interface IIntegerStatistic : IStatistic
    {
        int Value { get; }
    }

    public interface IPlayerStatistics
    {
        IEnumerable<IStatistic> Statistics { get; }
    }

    public interface IPlayerLeaderboard
    {
    }

    public delegate void OnPlayerStatisticsUpdated(IEnumerable<IStatistic> statistics);
    public delegate void OnPlayerLeaderboardReceived(IPlayerLeaderboard leaderboard);

    public interface IStatisticsService
    {
        event OnPlayerStatisticsUpdated OnPlayerStatisticsUpdated;
        event OnPlayerLeaderboardReceived OnPlayerLeaderboardReceived;
        IRequest<EmptyResponse> UpdatePlayerLeaderboard(string leaderboardId, int score, int[] details);
        IRequest<IPlayerLeaderboard> GetPlayerLeaderboard(string leaderboardId, int startPosition, int entryCount, bool friendsOnly);
        IRequest<IPlayerLeaderboard> GetPlayerLeaderboardAround(string userId, string leaderboardId, int entryCount, bool friendsOnly);
        IRequest<IPlayerStatistics> RetrievePlayerStats();
        IRequest<EmptyResponse> UpdatePlayerStats(IEnumerable<IStatistic> statUpdates);
        IRequest<EmptyResponse> SetAchievement(string achievementID);
        string GetLeaderboardID(RankMatchRegion matchRegion, RankMatchType matchType);
        string GetLeaderboardID(RankMatchRegion matchRegion, RankMatchFaction matchFaction);
        RankMatchRegion GetPlayerMatchRegion();
        void ActivateGameOverlayToUser(string strPage, string userId);
        uint GetServerTime();
        int[] GetPlayerLeaderboardDetails(IPlayerLeaderboard playerleaderboard);
    }
}
