/*
 * Exercises the player statistics service end to end through a signed-in test Player: retrieval,
 * updates and the OnPlayerStatisticsUpdated event they raise. Helpers build HostStatistic inputs,
 * sign a player in and hook the event into a list, and turn an event's statistics into an
 * id-to-value map. Update pumps the player until a new event arrives after an update completes.
 * The tests pin down how numeric ids map to names, how Replacement entries combine with cached
 * values, what a failed retrieval raises, and that finished retrievals raise their events one per
 * Services.Update.
 */
using System.Collections.Generic;
using System.Linq;
using Carbon.Online;
using Carbon.Online.Statistics;
using Host;
using Xunit;

namespace Systems.Online.Epic.Tests
{
    public class StatisticsTests
    {
        static HostStatistic Stat(string id, int value, StatisticUsageType usage = StatisticUsageType.Online)
        {
            return new HostStatistic { Id = id, Value = value, Usage = usage };
        }

        static Dictionary<string, int> Values(IEnumerable<IStatistic> stats)
        {
            // Every statistic is cast to IIntegerStatistic, so a non-integer one would throw here,
            // and a duplicate Id would make ToDictionary throw too.
            return stats.ToDictionary(s => s.Id, s => ((IIntegerStatistic)s).Value);
        }

        // Signs in, retrieves, and collects every statistics event.
        static Player SignedIn(string name, List<IEnumerable<IStatistic>> events)
        {
            var player = new Player(name);
            player.SignIn();
            // Subscribed only after SignIn returns, so the list holds just the events raised by
            // calls the test makes afterwards.
            player.Services.Statistics.OnPlayerStatisticsUpdated += s => events.Add(s);
            return player;
        }

        // Updates, then ticks until the re-retrieval's event has come.
        static Dictionary<string, int> Update(Player player, List<IEnumerable<IStatistic>> events, params IStatistic[] stats)
        {
            // The count taken before the call lets the wait below tell a fresh event from an
            // earlier one.
            int before = events.Count;
            // An update reports Complete rather than Success, and its values are checked through
            // the event that follows it.
            Assert.Equal(RequestStatus.Complete, player.Run(player.Services.Statistics.UpdatePlayerStats(stats)).Status);
            // Ticks the player with a limit of 5 until the new event arrives, failing the test if
            // it never does.
            Assert.True(player.Until(() => events.Count > before, 5));
            return Values(events.Last());
        }

        [Fact]
        public void RetrieveLoadsTheIntegerStats()
        {
            var events = new List<IEnumerable<IStatistic>>();
            var player = SignedIn("stats-retrieve", events);
            var request = player.Run(player.Services.Statistics.RetrievePlayerStats());

            Assert.Equal(RequestStatus.Success, request.Status);
            // Three statistics come back, all zero, and 1003 keeps its numeric id while the others
            // appear by name.
            Assert.Equal(new Dictionary<string, int> { ["KILLS"] = 0, ["WINS"] = 0, ["1003"] = 0 }, Values(request.Result.Statistics));
            Assert.Equal(StatisticUsageType.Anonymous, request.Result.Statistics.Single(s => s.Id == "1003").Usage);
            Assert.Equal(StatisticUsageType.Online, request.Result.Statistics.Single(s => s.Id == "KILLS").Usage);
            // The event hands out the very same collection the request returned, and exactly once.
            Assert.Same(request.Result.Statistics, Assert.Single(events));
        }

        [Fact]
        public void UpdateIsFollowedByTheNewValues()
        {
            var events = new List<IEnumerable<IStatistic>>();
            var player = SignedIn("stats-update", events);
            var values = Update(player, events, Stat("1001", 3), Stat("1003", 4));
            // Id 1001 lands on KILLS, going from 0 to 3, while 1003 goes from 0 to 4 under its own
            // id.
            Assert.Equal(new Dictionary<string, int> { ["KILLS"] = 3, ["WINS"] = 0, ["1003"] = 4 }, values);
        }

        [Fact]
        public void IngestMergesNamesAddsCachedValueForReplacementAndRefusesAnEmptyList()
        {
            var events = new List<IEnumerable<IStatistic>>();
            var player = SignedIn("stats-rules", events);
            Update(player, events, Stat("1001", 10));

            // KILLS: 10 + (5 replacing, plus the cached 10) + 3; WINS: 1002 and the unmapped id "WINS" as one sum.
            var values = Update(player, events, Stat("1001", 5, StatisticUsageType.Replacement), Stat("1001", 3), Stat("1002", 1), Stat("WINS", 2));
            Assert.Equal(new Dictionary<string, int> { ["KILLS"] = 28, ["WINS"] = 3, ["1003"] = 0 }, values);

            int before = events.Count;
            // An empty list is refused outright, with an error status, an Error object and no
            // event even after a short idle pump.
            var empty = player.Run(player.Services.Statistics.UpdatePlayerStats(new IStatistic[0]));
            Assert.Equal(RequestStatus.Error, empty.Status);
            Assert.NotNull(empty.Error);
            // Pumps for 0.2 with a condition that never holds, only to give a stray event time to
            // show up.
            player.Until(() => false, 0.2);
            Assert.Equal(before, events.Count);
        }

        [Fact]
        public void FirstFailedRetrievalLoadsLaterOnesAreIgnoredAndUpdateRaisesOneAtATime()
        {
            var events = new List<IEnumerable<IStatistic>>();
            var player = SignedIn("stats-fail", events);
            // The same user signing in elsewhere: this player's queries now fail.
            var other = new Player("stats-fail");
            other.SignIn();

            var first = player.Run(player.Services.Statistics.RetrievePlayerStats());
            Assert.Equal(RequestStatus.Error, first.Status);
            // Even a failed first retrieval raises one event, with every value at zero.
            Assert.Equal(new Dictionary<string, int> { ["KILLS"] = 0, ["WINS"] = 0, ["1003"] = 0 }, Values(Assert.Single(events)));
            var second = player.Run(player.Services.Statistics.RetrievePlayerStats());
            Assert.Equal(RequestStatus.Error, second.Status);
            // A second failure raises nothing, and the idle pump gives it the chance to.
            player.Until(() => false, 0.2);
            Assert.Single(events);

            // Two retrievals finish in one Update: it raises one event, the next Update the other.
            var otherEvents = new List<IEnumerable<IStatistic>>();
            other.Services.Statistics.OnPlayerStatisticsUpdated += s => otherEvents.Add(s);
            var a = other.Services.Statistics.RetrievePlayerStats();
            var b = other.Services.Statistics.RetrievePlayerStats();
            // Executed by hand instead of through Run, so both requests are in flight at the same
            // time.
            a.Execute();
            b.Execute();
            other.Services.Networking.Update();
            other.Services.Networking.Update();
            // Both requests are complete after one Services.Update, yet only one event has been
            // raised, and the second waits for the next call.
            other.Services.Update();
            Assert.True(a.IsComplete() && b.IsComplete());
            Assert.Single(otherEvents);
            other.Services.Update();
            Assert.Equal(2, otherEvents.Count);
        }
    }
}
