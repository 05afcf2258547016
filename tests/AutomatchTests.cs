/*
 * The first test runs two players through Program.RunAutomatch together and checks that they end
 * in one shared game lobby. The other tests sign in a player, host bare automatch lobbies through
 * the service's matchmaking helper (HostLobby), and call lobby, evaluation and state-machine
 * methods directly. Private methods and fields are reached by reflection. ProbeState exposes the
 * protected SatisfiedGameMode, and Data builds state data with no-op callbacks around the given
 * modes and rules. Each test leaves the lobbies it hosted.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Carbon.Attributes;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices.Lobby;
using Host;
using LitJson;
using Systems.Online.Epic.MatchMaking;
using Systems.Online.Epic.MatchMaking.Statemachine;
using Systems.Online.MatchMaking;
using Xunit;
using Result = Systems.Online.MatchMaking.LobbyEvaluationInfo.EvaluationResult;

namespace Systems.Online.Epic.Tests
{
    public class AutomatchTests
    {
        [Fact]
        public void TwoPlayersAutomatchIntoOneGameLobby()
        {
            var requests = new IRequest<ILobbySession>[2];
            // One set per player collects the automatch lobby id seen at each state-machine
            // update, so the test can tell which lobbies B passed through; a null id is added too
            // when there is no lobby at that moment.
            var seen = new[] { new HashSet<string>(), new HashSet<string>() };
            void Script(int i, string name, int delay)
            {
                var player = new Player(name);
                IMatchMakingClientService matchMaking = player.Services.MatchMaking;
                matchMaking.OnAutmatchStateMachineUpdated += (from, to) => seen[i].Add(matchMaking.AutomatchLobby?.LobbyId);
                requests[i] = Program.RunAutomatch(player, MatchType.Ranked, 1500, delay);
            }
            // B is started with delay 3 against A's 0, and the asserts below expect A to end up as
            // host.
            Player.RunAll(() => Script(0, "automatch-a", 0), () => Script(1, "automatch-b", 3));

            var a = (EpicGameLobby)requests[0].Result;
            var b = (EpicGameLobby)requests[1].Result;
            Assert.All(requests, r => Assert.Equal(RequestStatus.Success, r.Status));
            Assert.Equal(a.Id, b.Id);
            Assert.True(a.IsHost && !b.IsHost);
            // The host's local member must be on team 0 and the joiner's on team 1.
            Assert.Equal(new[] { 0, 1 }, new[] { LocalTeam(a), LocalTeam(b) });
            Assert.Contains(a.SelectedMapID, new[] { new Suid(3001), new Suid(3002) });
            Assert.Equal(a.SelectedMapID, b.SelectedMapID);
            Assert.All(new[] { a, b }, l => Assert.Equal("1v1", l.Playlist));
            // B's automatch lobby was A's lobby once it migrated.
            Assert.Contains(a.LobbyID, seen[1]);
        }

        [Fact]
        public void LobbyEvaluationAcceptsOnlyMatchingOpenWaitingLobbies()
        {
            Player player = SignedIn("automatch-eval");
            // All three lobbies are hosted by one player: theirs is the lobby being evaluated,
            // ours the searcher's own, and casual differs only in match type.
            EpicAutomatchLobby ours = HostLobby(player, MatchType.Ranked), theirs = HostLobby(player, MatchType.Ranked), casual = HostLobby(player, MatchType.Casual);
            theirs.JoinState = LobbyJoinableState.OpenToAll;
            theirs.AutomatchState = AutomatchState.WaitingForOpponents;
            // The info wraps the lobby object, so the state and join changes made to theirs below
            // show in every later call.
            var info = new LobbyEvaluationInfo(theirs);
            var opponents = LobbyEvaluationState.OpponentEvaluation;
            var allies = LobbyEvaluationState.IncomingAllies;

            // The third argument 2 is a bit of the playlist 6 both lobbies were given, so the
            // lobby passes; 1 is not a bit of 6, which gives PlaylistMismatch.
            Assert.Equal(Result.Success, LobbyEvaluationInfo.IsLobbyValid(info, opponents, 2, ours, 1));
            Assert.Equal(Result.MatchTypeMismatch, LobbyEvaluationInfo.IsLobbyValid(info, opponents, 2, casual, 1));
            Assert.Equal(Result.PlaylistMismatch, LobbyEvaluationInfo.IsLobbyValid(info, opponents, 1, ours, 1));
            // Looking for incoming allies while the lobby waits for opponents is refused as the
            // wrong state.
            Assert.Equal(Result.WrongState, LobbyEvaluationInfo.IsLobbyValid(info, allies, 2, ours, 2));
            theirs.AutomatchState = AutomatchState.WaitingForAllies;
            // Once the lobby waits for allies the last argument decides: 1 is refused as too many
            // players, while 2 passes.
            Assert.Equal(Result.TooManyPlayers, LobbyEvaluationInfo.IsLobbyValid(info, allies, 2, ours, 1));
            Assert.Equal(Result.Success, LobbyEvaluationInfo.IsLobbyValid(info, allies, 2, ours, 2));
            theirs.JoinState = LobbyJoinableState.LoungeOnly;
            Assert.Equal(Result.NotOpen, LobbyEvaluationInfo.IsLobbyValid(info, allies, 2, ours, 2));
            theirs.SetAutomatchCompletedStatus(true);
            // The lobby is still LoungeOnly here, so the completed status must be checked ahead of
            // joinability.
            Assert.Equal(Result.AutomatchCompleted, LobbyEvaluationInfo.IsLobbyValid(info, allies, 2, ours, 2));

            int mine = 0, other = 0;
            theirs.AssignPlayerToTeam("p1", 1);
            theirs.TeamInfo[1].MMR = 1400;
            // Our rating comes from the team passed in (1500) and theirs from the opposing team,
            // team 1, which holds p1 at 1400.
            Assert.True(LobbyEvaluationInfo.GetMMRRatings(info, opponents, new AutomatchTeamInfo(0) { MMR = 1500 }, ref mine, ref other));
            Assert.Equal((1500, 1400), (mine, other));
            // A team of our own with no MMR set gives false; an opposing team at -1 gives false as
            // well.
            Assert.False(LobbyEvaluationInfo.GetMMRRatings(info, opponents, new AutomatchTeamInfo(0), ref mine, ref other));
            theirs.TeamInfo[1].MMR = -1;
            Assert.False(LobbyEvaluationInfo.GetMMRRatings(info, opponents, new AutomatchTeamInfo(0) { MMR = 1500 }, ref mine, ref other));

            var near = new LobbyEvaluationInfo(ours) { MinMMRDiff = 50 };
            var far = new LobbyEvaluationInfo(casual) { MinMMRDiff = 100 };
            // With MinMMRDiff 50 against 100, the first argument is the closer match, so
            // CompareRanked succeeds; swapped, it fails.
            Assert.Equal(LobbyCompareResult.Success, LobbyEvaluationInfo.CompareRanked(near, far, opponents, 2));
            Assert.Equal(LobbyCompareResult.Failed, LobbyEvaluationInfo.CompareRanked(far, near, opponents, 2));
            // The id belongs to no lobby, which makes this an info about a lobby that does not
            // exist.
            var empty = new LobbyEvaluationInfo(new EpicAutomatchLobby(ours.MatchMakingHelper, "no such lobby"));
            Assert.Equal(LobbyCompareResult.Success, LobbyEvaluationInfo.CompareUnranked(info, empty, opponents, 2));
            Assert.Equal(LobbyCompareResult.Failed, LobbyEvaluationInfo.CompareUnranked(empty, info, opponents, 2));
            Assert.Equal(LobbyCompareResult.Failed, LobbyEvaluationInfo.CompareUnranked(info, near, opponents, 2));
            new[] { ours, theirs, casual }.ToList().ForEach(l => l.Leave());
        }

        [Fact]
        public void TeamsFillInOrderAndReportWhatNeedsFilling()
        {
            EpicAutomatchLobby lobby = HostLobby(SignedIn("automatch-teams"), MatchType.Ranked);
            // Without a team given, the player is placed on a team and that team's number is
            // returned: team 0 here.
            Assert.Equal(0, lobby.AssignPlayerToTeam("p1"));
            // With only team 0 begun, nothing is reported, and the out value is -1.
            Assert.False(lobby.TeamNeedFilling(out int team));
            Assert.Equal(-1, team);
            Assert.Equal(1, lobby.AssignPlayerToTeam("p2", 1));
            // Team 1 now has one of its two places taken, so it is reported; once p3 fills it,
            // team 0 is the one reported.
            Assert.True(lobby.TeamNeedFilling(out team));
            Assert.Equal(1, team);
            Assert.Equal(1, lobby.AssignPlayerToTeam("p3", 1));
            Assert.True(lobby.TeamNeedFilling(out team));
            Assert.Equal(0, team);
            // Team 1 is full, so p4 is placed on team 0 despite asking for team 1, and the call
            // returns 0.
            Assert.Equal(0, lobby.AssignPlayerToTeam("p4", 1));
            Assert.False(lobby.TeamNeedFilling(out team));
            Assert.True(lobby.AllTeamsFull());
            // Two teams of two hold all four players, so there is no room and -1 comes back.
            Assert.Equal(-1, lobby.AssignPlayerToTeam("p5"));

            Assert.True(lobby.RemovePlayer("p3"));
            // A second removal finds nothing and returns false.
            Assert.False(lobby.RemovePlayer("p3"));
            Assert.False(lobby.TryGetPlayerTeamID("p3", out team));
            Assert.True(lobby.TryGetPlayerTeamID("p4", out team));
            Assert.Equal(0, team);
            // Team info is published as JSON under this lobby attribute; after p3's removal team 1
            // must list only p2.
            string published = lobby.MatchMakingHelper.GetLobbyAttributeByKey(lobby.LobbyId, "__sys__teaminfo");
            Assert.Equal(new[] { "p2" }, JsonMapper.ToObject<AutomatchTeamInfo[]>(published)[1].Members.Keys);
            lobby.Leave();
        }

        [Fact]
        public void PlaylistIsTheCommonModesOnceEveryMemberIsInitialized()
        {
            Player player = SignedIn("automatch-playlist");
            EpicAutomatchLobby ranked = HostLobby(player, MatchType.Ranked), casual = HostLobby(player, MatchType.Casual);
            foreach (EpicAutomatchLobby lobby in new[] { ranked, casual })
            {
                lobby.AssignPlayerToTeam("p1");
                lobby.AssignPlayerToTeam("p2");
                lobby.AssignPlayerToTeam("p3");
                // SetMember overwrites each member's record directly with a playlist string and an
                // MMR, -1 meaning none.
                SetMember(lobby, "p1", "6", -1);
                SetMember(lobby, "p2", "0", -1);
                // p3 has no playlist yet, so SetPlaylist returns false and the lobby keeps the
                // playlist 6 it was given.
                Assert.False(lobby.SetPlaylist());
                Assert.Equal("6", lobby.Playlist);
                Assert.False(lobby.AllPlayersIntialized);
                SetMember(lobby, "p3", "3", -1);
                Assert.True(lobby.SetPlaylist());
                // 6 & 3 = 0b110 & 0b011 = 0b010 = 2; p2's "0" does not narrow the result to
                // nothing.
                Assert.Equal(2u, lobby.PlaylistBitmask);
                Assert.Equal("2", lobby.Playlist);
            }
            // Casual play never sets an MMR; ranked waits for every member's.
            Assert.True(casual.AllPlayersIntialized);
            Assert.False(ranked.AllPlayersIntialized);
            // Giving every member an MMR of 1500 is what the ranked lobby waits for.
            new[] { "p1", "p2", "p3" }.ToList().ForEach(p => SetMember(ranked, p, "6", 1500));
            Assert.True(ranked.AllPlayersIntialized);
            ranked.Leave();
            casual.Leave();
        }

        [Fact]
        public void SatisfiedGameModeIsTheFirstPlaylistModeOfTheLocalTeamSize()
        {
            EpicAutomatchLobby lobby = HostLobby(SignedIn("automatch-mode"), MatchType.Ranked);
            // Two modes share team size 1, so the choice between them depends on their order, solo
            // before solo2.
            GameModeSearchAttribute duo = Mode(2), solo = Mode(1), solo2 = Mode(1);
            var probe = new ProbeState(lobby);
            new AutomatchStateMachine(Data(null, duo, solo, solo2)).StartFSM(probe);
            lobby.AssignPlayerToTeam(lobby.StrLocalMemberID, 0);

            lobby.Playlist = "7";
            // Playlist 7 sets bits 1, 2 and 4; with one member on the local team, solo, the first
            // mode of team size 1, is chosen over solo2 and reported with bit 2.
            Assert.Same(solo, probe.Satisfied(out uint bit));
            Assert.Equal(2u, bit);
            lobby.Playlist = "1";
            // Playlist 1 holds only duo's bit, which does not fit a local team of one, so there is
            // no mode and the bit is 0.
            Assert.Null(probe.Satisfied(out bit));
            Assert.Equal(0u, bit);
            lobby.AssignPlayerToTeam("p2", 0);
            // With p2 added the local team has two members, so duo at bit 1 now fits.
            Assert.Same(duo, probe.Satisfied(out bit));
            Assert.Equal(1u, bit);
            lobby.Playlist = "none";
            // A playlist that is not a number selects no mode.
            Assert.Null(probe.Satisfied(out bit));
            lobby.Leave();
        }

        [Fact]
        public void SearchStageWidensTheAcceptedMMRRange()
        {
            Player player = SignedIn("automatch-stages");
            EpicAutomatchLobby lobby = HostLobby(player, MatchType.Ranked);
            var rules = new MatchMakingRulesAttributes
            {
                MinMMR = 100,
                RankedMatchmakingStages = new[]
                {
                    new MatchmakingStageAttributes { MMRRangePercentBelow = 0.1f, MMRRangePercentAbove = 0.2f, MinRangeBelow = 50, MinRangeAbove = 0, TimeInStage = 0 },
                    new MatchmakingStageAttributes { MMRRangePercentBelow = 0.5f, MMRRangePercentAbove = 0.5f, MinRangeBelow = -1, MinRangeAbove = 100, TimeInStage = 1000 }
                }
            };
            AutomatchStateData data = Data(rules, Mode(1));
            // The range methods need a satisfied mode, so the single mode is set as satisfied by
            // hand.
            data.SatisfiedGameMode = data.GameModeSearchAttributes.Keys.First();
            lobby.AssignPlayerToTeam(lobby.StrLocalMemberID);
            var machine = new AutomatchStateMachine(data);
            var search = new SearchingForOpponentsState(lobby);
            machine.StartFSM(search);

            Assert.Equal(0, lobby.CurrentAutomatchStage);
            // Stage 0 at 1000: 10% below gives 900 and 20% above gives 1200.
            Assert.Equal((900, 1200), Range(search, 1000));
            // At 200, 10% is only 20, so MinRangeBelow 50 gives 150; 20% above is 40, giving 240.
            Assert.Equal((150, 240), Range(search, 200));
            // At 120, 120 - 50 = 70 falls under MinMMR 100 and is raised to 100; above, 20% of 120
            // is 24, giving 144.
            Assert.Equal((100, 144), Range(search, 120));
            // Stage 0 lasts no time, so the next search moves to stage 1.
            search = new SearchingForOpponentsState(lobby);
            machine.StartFSM(search);
            Assert.Equal(1, lobby.CurrentAutomatchStage);
            // Stage 1 at 1000: 50% each way gives 500 and 1500.
            Assert.Equal((500, 1500), Range(search, 1000));
            // At 10, the lower bound 5 is raised to MinMMR 100; above, 50% is 5, so MinRangeAbove
            // 100 gives 110.
            Assert.Equal((100, 110), Range(search, 10));
            lobby.CurrentAutomatchStage = 2;
            // Stage 2 is past the last of the two stages given, so the range is unbounded.
            Assert.Equal((int.MinValue, int.MaxValue), Range(search, 1000));

            // The closest lobby wins, the first one found included.
            lobby.TeamInfo[lobby.LocalTeamID].MMR = 1000;
            var near = WaitingForOpponents(player, 1050);
            var far = WaitingForOpponents(player, 1150);
            // FindBestMatchedLobby is private, so it is reached by reflection.
            var best = typeof(SearchingForLobbiesBaseState).GetMethod("FindBestMatchedLobby", BindingFlags.NonPublic | BindingFlags.Instance);
            // From 1000, near is 50 away and far 150, so near must be chosen even though it is
            // listed first.
            Assert.Same(near, best.Invoke(search, new object[] { new List<IAutomatchLobby> { near, far } }));
            new[] { lobby, near, far }.ToList().ForEach(l => l.Leave());
        }

        [Fact]
        public void StatesHandleMemberEventsOfTheirLobby()
        {
            Player player = SignedIn("automatch-members");
            EpicAutomatchLobby lobby = HostLobby(player, MatchType.Ranked);
            int starts = 0, leaves = 0;
            lobby.OnAutomatchStart += (id, type) => starts++;
            lobby.OnPlayerLeaveLobby += () => leaves++;
            // Raise invokes the lobby's private SDK notification handlers by reflection, as though
            // the SDK had called them.
            void Raise(string name, object info) => typeof(EpicAutomatchLobby).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lobby, new[] { info });
            // A lobby update is neither a match start nor a leave; a member leaving is.
            Raise("OnLobbyDataUpdated", new LobbyUpdateReceivedCallbackInfo { LobbyId = lobby.LobbyId });
            Assert.Equal((0, 0), (starts, leaves));
            // The status sent is the local user's own Left, which counts as a leave.
            Raise("OnLobbyMemberStatusUpdated", new LobbyMemberStatusReceivedCallbackInfo { LobbyId = lobby.LobbyId, TargetUserId = lobby.MatchMakingHelper.LocalUserId, CurrentStatus = LobbyMemberStatus.Left });
            Assert.Equal((0, 1), (starts, leaves));

            // Both places of team 0 are taken by the local member and p1, matching the single
            // two-player mode below.
            lobby.AssignPlayerToTeam(lobby.StrLocalMemberID, 0);
            lobby.AssignPlayerToTeam("p1", 0);
            var machine = new AutomatchStateMachine(Data(null, Mode(2)));
            machine.StartFSM(new ProbeState(lobby));
            // A member leaving and joining again before the transition keeps its team.
            lobby.OnLobbyMemberLeft(lobby.LobbyId, "p1");
            lobby.OnLobbyMemberJoined(lobby.LobbyId, "p1");
            machine.Tick();
            Assert.IsType<PlayersTransitioningAutomatchState>(machine.CurrentState);
            Assert.True(lobby.TryGetPlayerTeamID("p1", out int team));
            Assert.Equal(0, team);

            // After an aborted migration a joiner is placed on a team with room.
            machine.StartFSM(new PlayersTransitioningAutomatchState(lobby, AutomatchState.MigratingLobby));
            lobby.OnLobbyMemberJoined(lobby.LobbyId, "p2");
            Assert.True(lobby.TryGetPlayerTeamID("p2", out team));
            // Team 0 is still full with the local member and p1, so p2 goes to team 1.
            Assert.Equal(1, team);

            // While migrating, a leave from the old lobby before the target is joined changes nothing.
            EpicAutomatchLobby target = HostLobby(player, MatchType.Ranked);
            machine.StartFSM(new MigratingAutomatchState(lobby, target.LobbyId));
            lobby.OnLobbyMemberLeft(lobby.LobbyId, "p2");
            Assert.IsType<MigratingAutomatchState>(machine.CurrentState);
            // Shut down before its search returns, the state ignores the answer.
            machine.Shutdown();
            // The ticks give the migrating state's search a chance to return after the shutdown.
            player.Tick();
            player.Tick();
            target.Leave();
        }

        [Fact]
        public void AutomatchFailsWithoutALobbyAndFindsItsModesAfterStop()
        {
            var player = new Player("automatch-signed-out");
            var service = (MatchMakingService)player.Services.MatchMaking;
            var config = new HostBeacon { Playlist = "1v1", MatchType = MatchType.Ranked, SlotsMaximum = 2 };
            var stats = new[] { KeyValuePair.Create(HostData.Rating1v1, 1500) };
            // This first automatch is stopped at once, and the second run must still have its game
            // mode attributes loaded.
            service.Automatch(config, stats);
            service.Stop();
            var request = player.Run(service.Automatch(config, stats));
            // The private mode table is read by reflection to check it is not empty.
            var modes = (IDictionary<GameModeSearchAttribute, Suid[]>)typeof(MatchMakingService).GetField("mGameModeSearchAttributes", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
            Assert.NotEmpty(modes);
            // Not signed in, so the lobby cannot be created.
            Assert.Equal(RequestStatus.Failed, request.Status);
            // The error code is the SDK's InvalidParameters result cast to int.
            Assert.Equal((int)global::Epic.OnlineServices.Result.InvalidParameters, request.Error.ErrorCode);
        }

        /// <summary>
        /// A minimal state that reports Idle and exists only to expose the base class's protected
        /// SatisfiedGameMode.
        /// </summary>
        private sealed class ProbeState : AutomatchStateBase
        {
            public ProbeState(EpicAutomatchLobby lobby) : base(lobby) { }
            public override AutomatchState AutomatchState => AutomatchState.Idle;
            public GameModeSearchAttribute Satisfied(out uint bit) => SatisfiedGameMode(out bit);
        }

        private static Player SignedIn(string name)
        {
            var player = new Player(name);
            player.SignIn();
            return player;
        }

        // A lobby of the service hosted by the player, set up as AutomatchTask sets up its own: two
        // teams of two, playlist bits 1 and 2 (not the example's 1v1 bit).
        private static EpicAutomatchLobby HostLobby(Player player, MatchType type)
        {
            EpicOnlineMatchMakingHelper helper = ((MatchMakingService)player.Services.MatchMaking).MatchMakingHelper;
            string id = null;
            var options = new CreateLobbyOptions { LocalUserId = helper.LocalUserId, MaxLobbyMembers = 4, PermissionLevel = LobbyPermissionLevel.Inviteonly };
            helper.LobbyInterfaceHandle.CreateLobby(options, null, info => id = info.LobbyId);
            // Until ticks the player until the create callback has given the lobby id.
            player.Until(() => id != null);
            var lobby = new EpicAutomatchLobby(helper, id);
            lobby.Initialize(new HostBeacon { Playlist = "6", MatchType = type, SlotsMaximum = 4, JoinState = LobbyJoinableState.Private }, 6, 1500);
            lobby.MaxTeamSize = 2;
            lobby.SetTeamCount(2);
            lobby.UpdateLocalLobbyData();
            return lobby;
        }

        // A lobby of another party waiting for opponents, its team at the MMR given.
        private static EpicAutomatchLobby WaitingForOpponents(Player player, int mmr)
        {
            EpicAutomatchLobby lobby = HostLobby(player, MatchType.Ranked);
            lobby.JoinState = LobbyJoinableState.OpenToAll;
            lobby.AutomatchState = AutomatchState.WaitingForOpponents;
            // The local member is placed on team 0 so that team has a member at the MMR set below.
            lobby.AssignPlayerToTeam(lobby.StrLocalMemberID);
            lobby.TeamInfo[0].MMR = mmr;
            return lobby;
        }

        private static void SetMember(EpicAutomatchLobby lobby, string id, string playlist, int mmr)
        {
            // The member's existing team is looked up so the record is replaced on that same team.
            lobby.TryGetPlayerTeamID(id, out int team);
            lobby.TeamInfo[team].Members[id] = new AutomatchLobbyMember(id) { Playlist = playlist, MMR = mmr };
        }

        private static GameModeSearchAttribute Mode(int teamSize)
        {
            // The search id reads as "2v2" for team size 2, with two teams in every mode.
            return new GameModeSearchAttribute { GameModeSearchID = $"{teamSize}v{teamSize}", TeamSize = teamSize, TeamCount = 2 };
        }

        private static AutomatchStateData Data(MatchMakingRulesAttributes rules, params GameModeSearchAttribute[] modes)
        {
            // Each mode maps to an empty map list, and both callbacks do nothing.
            return new AutomatchStateData((lobby, team) => { }, () => { }, 7, 1500, modes.ToDictionary(m => m, m => new Suid[0]), rules);
        }

        private static (int, int) Range(SearchingForLobbiesBaseState state, int mmr)
        {
            // Both private stage-bound methods are invoked by reflection with the same MMR, and
            // their pair is returned as (minimum, maximum).
            int Call(string name) => (int)typeof(SearchingForLobbiesBaseState).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(state, new object[] { mmr });
            return (Call("GetCurrentStageMinimumMMR"), Call("GetCurrentStageMaximumMMR"));
        }

        private static int LocalTeam(EpicGameLobby lobby)
        {
            // The local member is found by its product id to read the team it was placed on.
            lobby.TryGetMember(lobby.StrProductId, out ILobbyMember me);
            return me.TeamID;
        }
    }
}
