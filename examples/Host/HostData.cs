using Carbon.Attributes;
using Carbon.Online.Statistics;

namespace Host
{
    /// <summary>
    /// The game data that the host binds to each provider.
    /// </summary>
    public static class HostData
    {
        public static AttributeDatabase Attributes()
        {
            var db = new AttributeDatabase();
            db.Add(new StatisticAttribute { ID = new Suid(1001), OnlineStatName = "KILLS", ValueType = StatisticValueType.Integer });
            db.Add(new StatisticAttribute { ID = new Suid(1002), OnlineStatName = "WINS", ValueType = StatisticValueType.Integer });
            db.Add(new StatisticAttribute { ID = new Suid(1003), ValueType = StatisticValueType.Integer });
            db.Add(new StatisticAttribute { ID = new Suid(1004), OnlineStatName = "ACCURACY", ValueType = StatisticValueType.Float });
            return db;
        }

        public static LevelMetadataService Levels()
        {
            return new LevelMetadataService();
        }
    }
}
