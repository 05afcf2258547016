/*
 * Builds the attribute database and the level metadata that Player binds to each provider when
 * none is passed in. Attributes registers four statistics and one 1v1 search mode whose ranking
 * stat refers to Rating1v1. Levels ties two levels to that mode through Mode1v1, so the same ID
 * links the two. Each call returns a new instance.
 */
using Carbon.Attributes;
using Carbon.Online.MatchMaking;
using Carbon.Online.Statistics;

namespace Host
{
    /// <summary>
    /// The game data that the host binds to each provider.
    /// </summary>
    public static class HostData
    {
        public static readonly Suid Mode1v1 = new Suid(2001);
        public static readonly Suid Rating1v1 = new Suid(2101);

        public static AttributeDatabase Attributes()
        {
            var db = new AttributeDatabase();
            db.Add(new StatisticAttribute { ID = new Suid(1001), OnlineStatName = "KILLS", ValueType = StatisticValueType.Integer });
            db.Add(new StatisticAttribute { ID = new Suid(1002), OnlineStatName = "WINS", ValueType = StatisticValueType.Integer });
            // Unlike the other three statistics, this one has no OnlineStatName set.
            db.Add(new StatisticAttribute { ID = new Suid(1003), ValueType = StatisticValueType.Integer });
            db.Add(new StatisticAttribute { ID = new Suid(1004), OnlineStatName = "ACCURACY", ValueType = StatisticValueType.Float });
            // 1v1: two teams of one; ranked searches start within 10% (at least 50) of the team's
            // MMR and widen after 10 seconds, then accept anyone.
            var rules = new MatchMakingRulesAttributes
            {
                MinMMR = 0,
                RankedMatchmakingStages = new[]
                {
                    new MatchmakingStageAttributes { MMRRangePercentBelow = 0.1f, MMRRangePercentAbove = 0.1f, MinRangeBelow = 50, MinRangeAbove = 50, TimeInStage = 10 },
                    new MatchmakingStageAttributes { MMRRangePercentBelow = 0.25f, MMRRangePercentAbove = 0.25f, MinRangeBelow = 100, MinRangeAbove = 100, TimeInStage = 20 }
                }
            };
            // TeamSize 1 and TeamCount 2 give the two places that the automatch command's
            // SlotsMaximum of 2 asks for, and Rating1v1 is the key that the automatch request
            // pairs with the player's MMR. For example, at 1500 MMR the first stage's 10% is 150,
            // which is above the floor of 50, and the second stage's 25% is 375.
            db.Add(new GameModeSearchAttribute
            {
                ID = Mode1v1, GameModeSearchID = "1v1", TeamSize = 1, TeamCount = 2,
                RankingInfo = new MatchMakingRankingInfoAttribute { RankingStat = new RankingStatReference { ReferenceID = Rating1v1 }, ExpansionRules = rules }
            });
            return db;
        }

        public static LevelMetadataService Levels()
        {
            var levels = new LevelMetadataService();
            levels.AddLevel(new Suid(3001), Mode1v1);
            levels.AddLevel(new Suid(3002), Mode1v1);
            return levels;
        }
    }
}
