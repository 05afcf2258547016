/*
 * Reads one player's statistics, then sends HostStatistic values parsed from the arguments. A
 * captured counter counts the update events. The command waits up to five seconds for the first
 * event after the retrieve, and for a second event after an update.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Online;
using Carbon.Online.Statistics;

namespace Host
{
    /// <summary>
    /// A statistic that the game hands to UpdatePlayerStats.
    /// </summary>
    public sealed class HostStatistic : IIntegerStatistic
    {
        /// <summary>
        /// HostStatistic's value type is fixed to Integer; only the ID, usage and value vary.
        /// </summary>
        public string Id { get; set; }
        public StatisticUsageType Usage { get; set; }
        public int Value { get; set; }
        public StatisticValueType ValueType => StatisticValueType.Integer;
    }

    public static partial class Program
    {
        /// <summary>
        /// stats NAME [ID=VALUE | ID:=VALUE ...]: signs in, retrieves the statistics, then ingests the
        /// values given (ID=VALUE Online, ID:=VALUE Replacement) and prints the stats retrieved again.
        /// </summary>
        static void Stats(string[] args)
        {
            Player.RunAll(() =>
            {
                var player = new Player(args[0]);
                if (player.SignIn().Status == RequestStatus.Success)
                {
                    IStatisticsService stats = player.Services.Statistics;
                    int events = 0;
                    stats.OnPlayerStatisticsUpdated += s => Console.WriteLine($"event {++events}: {ShowStats(s)}");
                    var retrieve = player.Run(stats.RetrievePlayerStats());
                    Console.WriteLine($"retrieve: {retrieve.Status} {ShowStats(retrieve.Result?.Statistics)}");
                    player.Until(() => events >= 1, 5);
                    // Each argument splits at its first '=', and a trailing ':' on the key selects
                    // Replacement and is trimmed from the ID. For example, "KILLS:=5" gives KILLS,
                    // Replacement, 5 and "WINS=2" gives WINS, Online, 2. An argument with no '='
                    // has no p[1], and int.Parse throws on a value that is not a number.
                    var updates = args.Skip(1).Select(a => a.Split('=', 2)).Select(p => new HostStatistic
                    {
                        Id = p[0].TrimEnd(':'),
                        Usage = p[0].EndsWith(':') ? StatisticUsageType.Replacement : StatisticUsageType.Online,
                        Value = int.Parse(p[1])
                    }).ToList();
                    // With no value arguments, no update is sent and no second event is awaited.
                    if (updates.Count > 0)
                    {
                        var update = player.Run(stats.UpdatePlayerStats(updates));
                        Console.WriteLine($"update {string.Join(" ", updates.Select(u => $"{u.Id}={u.Value}({u.Usage})"))}: {update.Status} {update.Error?.Message}");
                        player.Until(() => events >= 2, 5);
                    }
                }
                // Shutdown runs whether or not the sign-in succeeded.
                player.Services.Shutdown();
            });
        }

        static string ShowStats(IEnumerable<IStatistic> stats)
        {
            // A statistic that is not an integer prints an empty value, because the as cast yields
            // null.
            return stats == null ? "none" : string.Join(" ", stats.Select(s => $"{s.Id}={(s as IIntegerStatistic)?.Value}({s.Usage})"));
        }
    }
}
