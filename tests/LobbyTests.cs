/*
 * Integration tests for lobby matchmaking on Epic online services. Each test pairs a host Player
 * and a guest Player, run side by side by Player.RunAll and kept in step by a shared LobbySteps
 * counter. Most tests go through InLobby, which brings both players into one lobby and then hands
 * each side its own script. The scripts pass control back and forth with Reach and Wait on
 * numbered steps, so a side only checks state once the other side has done its part. Each test
 * uses its own prefix for player names and for the playlist that lobbies are listed under. Some
 * tests reach into EpicGameLobby and Epic task types to drive callbacks and task states directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;
using Epic.OnlineServices;
using Epic.OnlineServices.Lobby;
using Host;
using Systems.Online.Epic.MatchMaking;
using Systems.Online.Epic.MatchMaking.Tasks;
using Xunit;

namespace Systems.Online.Epic.Tests
{
    public class LobbyTests
    {
        /// <summary>
        /// Build number written into every beacon made by Beacon and used as List's default build;
        /// the build test lists with kBuild, kBuild + 1 and 0 against it.
        /// </summary>
        const int kBuild = 71;

        // Steps with the lobby the two players share; Sleep waits without ticking.
        sealed class LobbySteps : Steps
        {
            /// <summary>
            /// The host sets this before it reaches step 1, and the guest reads it only after
            /// waiting for that step, so the guest never sees it unset.
            /// </summary>
            public string LobbyId;
            /// <summary>
            /// Spins on the calling thread for up to 10 seconds and fails the test if the step is
            /// not reached in time; the migration test uses it so the guest handles no lobby
            /// notifications while it waits.
            /// </summary>
            public void Sleep(int step) { Assert.True(SpinWait.SpinUntil(() => Reached(step), 10000)); }
        }

        /// <summary>
        /// Builds a four-slot beacon whose name and host player name are both the given name; the
        /// first test finds the "mode" value again in the listed lobby's KeyValues.
        /// </summary>
        static HostBeacon Beacon(string name, string playlist)
        {
            var beacon = new HostBeacon { Name = name, HostPlayerName = name, Build = kBuild, Playlist = playlist, SlotsMaximum = 4 };
            beacon.Values["mode"] = "duel";
            return beacon;
        }

        /// <summary>
        /// Prepares the host in a fixed order: sign in, fetch the profile, register TextMessage,
        /// then request the lobby. Only after the request reports Success is the session created
        /// with the beacon's slot count, and that session is returned.
        /// </summary>
        static ILobbySession Create(Player host, HostBeacon beacon)
        {
            host.SignIn();
            host.Run(host.Services.Profiles.GetPlayerProfile());
            TextMessage.Register(host);
            var request = host.Run(host.Services.MatchMakingHost.CreateLobby(beacon));
            Assert.Equal(RequestStatus.Success, request.Status);
            request.Result.Create(beacon.SlotsMaximum, false);
            return request.Result;
        }

        /// <summary>
        /// Lists lobbies for the given build and playlist, fails the test unless the request
        /// succeeds, and returns the beacons found; the build test passes 0 here to list regardless
        /// of build.
        /// </summary>
        static IEnumerable<ILobbyBeacon> List(Player player, string playlist, int build = kBuild)
        {
            var request = player.Run(player.Services.MatchMaking.ListLobbies(build, playlist, null, 0, 10));
            Assert.Equal(RequestStatus.Success, request.Status);
            return request.Result;
        }

        // Steps 1 to 4: the host creates a lobby, the guest lists and joins it, each sees the other
        // join; then each side goes on with its script (host first) at step 1.
        static void InLobby(string prefix, Action<Player, ILobbySession, LobbySteps> host, Action<Player, ILobbySession, LobbySteps> guest)
        {
            var steps = new LobbySteps();
            string playlist = prefix + "-playlist";
            Player.RunAll(() =>
            {
                var player = new Player(prefix + "-host");
                ILobbySession session = Create(player, Beacon(prefix + "-host", playlist));
                var joined = new List<string>();
                // The handler is subscribed before step 1 is reached, so the guest cannot join
                // before it is in place.
                session.OnPlayerJoin += id => joined.Add(id.GetDisplayName());
                steps.LobbyId = session.Id;
                steps.Reach(1);
                // The guest reaches step 2 only after it has joined and has seen the host.
                steps.Wait(player, 2);
                // Ticks the host until its join handler has recorded the guest's display name, and
                // fails the test otherwise.
                Assert.True(player.Until(() => joined.Contains(prefix + "-guest")));
                // Sorting the names makes the check independent of the order Members lists them
                // in; both sides expect exactly these two players.
                Assert.Equal(new[] { prefix + "-guest", prefix + "-host" }, session.Members.Select(m => m.DisplayName).OrderBy(n => n));
                host(player, session, steps);
                player.Services.Shutdown();
            }, () =>
            {
                var player = new Player(prefix + "-guest");
                player.SignIn();
                player.Run(player.Services.Profiles.GetPlayerProfile());
                TextMessage.Register(player);
                // Waiting for step 1 guarantees that the lobby exists and LobbyId is set before
                // the guest lists.
                steps.Wait(player, 1);
                // Single fails the test if the lobby is missing from the listing or appears in it
                // twice.
                ILobbyBeacon listed = List(player, playlist).Single(b => b.Id == steps.LobbyId);
                var request = player.Run(player.Services.MatchMaking.JoinLobby(listed));
                Assert.Equal(RequestStatus.Success, request.Status);
                ILobbySession session = request.Result;
                var joined = new List<string>();
                // The handler is added before Join, so the host's presence is reported to it.
                session.OnPlayerJoin += id => joined.Add(id.GetDisplayName());
                Assert.True(session.Join());
                Assert.True(player.Until(() => joined.Contains(prefix + "-host")));
                Assert.Equal(new[] { prefix + "-guest", prefix + "-host" }, session.Members.Select(m => m.DisplayName).OrderBy(n => n));
                Assert.False(session.IsHost);
                // Releases the host, which has been blocked on step 2 since creating the lobby.
                steps.Reach(2);
                guest(player, session, steps);
                player.Services.Shutdown();
            });
        }

        [Fact]
        public void HostCreatesAndTheGuestListsAndJoins()
        {
            InLobby("lobby-create", (host, session, steps) =>
            {
                Assert.True(session.IsHost);
                Assert.Equal("lobby-create-host", session.Name);
                // Two members: the host and the guest.
                Assert.Equal(2, session.MemberIDs.Count);
                // A third member's data arrives before its Joined status: one join is reported.
                var lobby = (EpicGameLobby)session;
                int joins = 0;
                lobby.OnLobbyMemberJoined += (id, member) => joins++;
                // A third member id, parsed from a fixed string.
                var third = ProductUserId.FromString("0123456789abcdef0123456789abcdef");
                // Both private callbacks are invoked on the lobby with the same kind of info
                // object, carrying its LobbyId, the third id and Joined, with the data update
                // first.
                foreach (string callback in new[] { "OnLobbyMemberDataUpdated", "OnLobbyMemberStatusUpdated" })
                {
                    typeof(EpicGameLobby).GetMethod(callback, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lobby,
                        new object[] { new LobbyMemberStatusReceivedCallbackInfo { LobbyId = lobby.LobbyID, TargetUserId = third, CurrentStatus = LobbyMemberStatus.Joined } });
                }
                // Two callbacks for the same member raise OnLobbyMemberJoined only once.
                Assert.Equal(1, joins);
                // Keeps the host in the lobby until the guest has finished its listing checks.
                steps.Wait(host, 3);
            }, (guest, session, steps) =>
            {
                ILobbyBeacon listed = List(guest, "lobby-create-playlist").Single(b => b.Id == steps.LobbyId);
                // SlotsActive is 2 for host and guest, SlotsMaximum is the beacon's 4, and both
                // names are the host's, as Beacon sets them.
                Assert.Equal(("lobby-create-host", "lobby-create-host", 2, 4), (listed.Name, listed.HostPlayerName, listed.SlotsActive, listed.SlotsMaximum));
                Assert.Contains(new KeyValuePair<string, string>("mode", "duel"), listed.KeyValues);
                Assert.Equal(steps.LobbyId, session.Id);
                Assert.Equal(2, session.MemberIDs.Count);
                steps.Reach(3);
            });
        }

        [Fact]
        public void GroupMessageReachesTheGuest()
        {
            // A fixed seed makes the 6000 characters the same on every run; each is a printable
            // ASCII character from 33 to 126.
            var random = new Random(8);
            string incompressible = new string(Enumerable.Range(0, 6000).Select(_ => (char)random.Next(33, 127)).ToArray());
            InLobby("lobby-message", (host, session, steps) =>
            {
                // The large message goes out first and "hello" second, over the same session.
                session.Send(new TextMessage { Text = incompressible });
                session.Send(new TextMessage { Text = "hello" });
                // Keeps the host in the lobby until the guest has checked what it received.
                steps.Wait(host, 3);
            }, (guest, session, steps) =>
            {
                string text = null;
                NetworkPlayerID sender = null;
                // Each message overwrites text and sender, so after the wait the test sees only
                // the latest message handled.
                session.OnPlayerMessage += (id, message) => { sender = id; text = (message as TextMessage)?.Text; };
                Assert.True(guest.Until(() => text != null, 10));
                // The check passes only if "hello" is the latest message handled by the time the
                // wait ends.
                Assert.Equal("hello", text);
                // The sender id resolves to the host's display name.
                Assert.Equal("lobby-message-host", sender.GetDisplayName());
                steps.Reach(3);
            });
        }

        [Fact]
        public void NotJoinableHidesTheLobbyAndJoinableShowsItAgain()
        {
            InLobby("lobby-advertise", (host, session, steps) =>
            {
                var beacon = Beacon("lobby-advertise-host", "lobby-advertise-playlist");
                // The loop runs twice. At step 3 the host advertises NotJoinable, and at step 5 it
                // advertises Joinable; after each, the guest lists and reaches step + 1.
                for (int step = 3; step <= 5; step += 2)
                {
                    beacon.JoinState = step == 3 ? LobbyJoinableState.NotJoinable : LobbyJoinableState.Joinable;
                    var request = host.Run(host.Services.MatchMakingHost.AdvertiseLobby(session.Id, beacon));
                    // The result reports the join state that was just advertised.
                    Assert.Equal((RequestStatus.Success, beacon.JoinState), (request.Status, request.Result.JoinState));
                    // Advertising an existing lobby hands back the same session object.
                    Assert.Same(session, request.Result);
                    steps.Reach(step);
                    // Waits until the guest has listed, so the next advertisement cannot overlap
                    // the guest's check.
                    steps.Wait(host, step + 1);
                }
                var helper = ((MatchMakingService)host.Services.MatchMaking).MatchMakingHelper;
                // Builds the advertise task directly, with a null third argument, the host's
                // networking and helper, and this lobby; both callbacks ignore their arguments.
                var leave = new AdvertiseLobbyTask(host.Services.Networking, helper, null, (EpicGameLobby)session, _ => { }, _ => { });
                // Setting Activate starts the task at once: the next line requires it to be
                // PendingResult already, before any tick.
                leave.EpicState = EpicTask.eEpicState.Activate;
                Assert.Equal(EpicTask.eEpicState.PendingResult, leave.EpicState);
                // Ticking the host lets the task finish with ResultSuccess.
                Assert.True(host.Until(() => leave.EpicState == EpicTask.eEpicState.ResultSuccess, 10));
            }, (guest, session, steps) =>
            {
                for (int step = 3; step <= 5; step += 2)
                {
                    steps.Wait(guest, step);
                    // At step 3 the lobby must be missing from the listing; at step 5 it must
                    // appear exactly once.
                    Assert.Equal(step == 3 ? 0 : 1, List(guest, "lobby-advertise-playlist").Count(b => b.Id == steps.LobbyId));
                    steps.Reach(step + 1);
                }
            });
        }

        [Fact]
        public void ChangeLobbyHostMakesTheGuestHostOnBothSidesEvenAfterALobbyUpdate()
        {
            // The guest's thread sets this before it reaches step 3, and the host reads it only
            // after waiting for step 3.
            NetworkPlayerID guestId = null;
            InLobby("lobby-migrate", (host, session, steps) =>
            {
                var seen = new List<NetworkPlayerID>();
                session.OnHostMigrated += (group, from, to) => seen.Add(to);
                steps.Wait(host, 3);
                // The guest is not ticking: the lobby update below reaches it before the promotion.
                session.SetMetaData("round", "2");
                // Asks to hand the host role to the guest; the request only has to succeed here,
                // and the effect is checked through the migration event.
                var request = host.Run(host.Services.MatchMakingHost.ChangeLobbyHost(session.Id, guestId, false));
                Assert.Equal(RequestStatus.Success, request.Status);
                // The host must both have seen the event and no longer be host.
                Assert.True(host.Until(() => seen.Count > 0 && !session.IsHost, 10));
                // Exactly one migration, and its new host is the guest.
                Assert.Equal(guestId, seen.Single());
                Assert.Equal(guestId, session.HostPlayerID);
                // The host releases step 4 only after it has seen the migration, so the guest's
                // wait spans both the metadata update and the promotion.
                steps.Reach(4);
                steps.Wait(host, 5);
            }, (guest, session, steps) =>
            {
                var seen = new List<NetworkPlayerID>();
                session.OnHostMigrated += (group, from, to) => seen.Add(to);
                // Read on the guest's thread, so this is the guest's local player id.
                guestId = NetworkPlayerIDManager.Instance.LocalPlayerID;
                steps.Reach(3);
                // Because the guest does not tick here, the metadata update and the promotion are
                // both still unhandled when it starts ticking below.
                steps.Sleep(4);
                // The guest must become host even though a lobby update was handled first.
                Assert.True(guest.Until(() => seen.Count > 0 && session.IsHost, 10));
                Assert.Equal(guestId, seen.Single());
                steps.Reach(5);
            });
        }

        [Fact]
        public void GuestLeaveIsSeenAndAdvertiseWithoutBeaconLeavesTheLobby()
        {
            InLobby("lobby-leave", (host, session, steps) =>
            {
                NetworkPlayerID left = null;
                session.OnPlayerLeave += id => left = id;
                steps.Wait(host, 3);
                // Ticks the host until the guest's leave is reported.
                Assert.True(host.Until(() => left != null, 10));
                Assert.Equal("<INVALID>", left.GetDisplayName());
                // Only the host is left in the lobby.
                Assert.Single(session.MemberIDs);
                // Advertising with a null beacon succeeds with no session. The next two checks
                // show the host is then out of the lobby: a further leave yields no request, and
                // the listing is empty.
                var request = host.Run(host.Services.MatchMakingHost.AdvertiseLobby(steps.LobbyId, null));
                Assert.Equal((RequestStatus.Success, null), (request.Status, request.Result));
                Assert.Null(host.Services.MatchMaking.LeaveLobby(steps.LobbyId));
                Assert.Empty(List(host, "lobby-leave-playlist"));
            }, (guest, session, steps) =>
            {
                // The guest leaves through a request that must succeed.
                var request = guest.Run(guest.Services.MatchMaking.LeaveLobby(steps.LobbyId));
                Assert.Equal(RequestStatus.Success, request.Status);
                // A second leave of the same lobby yields no request at all.
                Assert.Null(guest.Services.MatchMaking.LeaveLobby(steps.LobbyId));
                // Reaching step 3 lets the host start watching for the leave.
                steps.Reach(3);
            });
        }

        [Fact]
        public void ListingFiltersByBuildUnlessBuildIsZeroOrIncompatibleBuildsAreAllowed()
        {
            Player.RunAll(() =>
            {
                var host = new Player("lobby-build");
                ILobbySession session = Create(host, Beacon("lobby-build", "lobby-build-playlist"));
                // Counts how many lobbies listed for the given build are this session. For
                // example, found(kBuild) is 1 and found(kBuild + 1) is 0.
                Func<int, int> found = build => List(host, "lobby-build-playlist", build).Count(b => b.Id == session.Id);
                // A build of 0 lists the lobby as well, so 0 applies no build filter here.
                Assert.Equal((1, 0, 1), (found(kBuild), found(kBuild + 1), found(0)));
                // This option is set only for this thread; with it, a listing for build 72 still
                // finds the lobby built with 71.
                GlobalOptions.Raw.SetForThread("lan.allow_incompatible", "true");
                Assert.Equal(1, found(kBuild + 1));
                // Reset before the filter checks below, so they run with incompatible builds
                // excluded.
                GlobalOptions.Raw.SetForThread("lan.allow_incompatible", "false");
                var helper = ((MatchMakingService)host.Services.MatchMaking).MatchMakingHelper;
                // Runs a listing task directly, with one explicit GreaterThan filter on the lobby
                // build key and no playlist.
                Func<int, int> above = build => host.Run(new LobbyListTask(helper, 10, new[]
                    { new LobbyFilter { FilterType = LobbyFilter.eFilterType.GreaterThan, Key = EpicLobbyBeacon.kLobbyBuild, NumericValue = build } })).Result.Count(b => b.Id == session.Id);
                // The filter is strict: 71 > 70 lists the lobby, and 71 > 71 does not.
                Assert.Equal((1, 0), (above(kBuild - 1), above(kBuild)));
                host.Services.Shutdown();
            });
        }

        [Fact]
        public void JoiningALobbyClosedAfterListingFailsAndLeavesAgain()
        {
            // This test does not use InLobby: the guest lists before the lobby closes and tries to
            // join only after.
            var steps = new LobbySteps();
            Player.RunAll(() =>
            {
                var host = new Player("lobby-closed-host");
                var session = (EpicGameLobby)Create(host, Beacon("lobby-closed-host", "lobby-closed-playlist"));
                steps.LobbyId = session.Id;
                steps.Reach(1);
                steps.Wait(host, 2);
                // Closing happens after the guest has listed (step 2) and before it joins (step
                // 3), so the guest holds a beacon for a lobby that is now closed.
                session.IsClosed = true;
                steps.Reach(3);
                steps.Wait(host, 4);
                var helper = ((MatchMakingService)host.Services.MatchMaking).MatchMakingHelper;
                // Ticks until the member count is back to 1, the host alone, after the guest's
                // failed attempt.
                Assert.True(host.Until(() => helper.GetMemberCount(session.LobbyID) == 1, 10));
                // A closed lobby is not listed.
                Assert.Empty(List(host, "lobby-closed-playlist"));
                steps.Reach(5);
                host.Services.Shutdown();
            }, () =>
            {
                var guest = new Player("lobby-closed-guest");
                // The guest only signs in; it never enters the lobby, so it skips the profile and
                // TextMessage steps.
                guest.SignIn();
                steps.Wait(guest, 1);
                ILobbyBeacon listed = List(guest, "lobby-closed-playlist").Single(b => b.Id == steps.LobbyId);
                steps.Reach(2);
                steps.Wait(guest, 3);
                var request = guest.Run(guest.Services.MatchMaking.JoinLobby(listed));
                // The join fails and yields no session.
                Assert.Equal((RequestStatus.Failed, null), (request.Status, request.Result));
                // LeaveLobby yields no request, so the guest is not held in the lobby after the
                // failure.
                Assert.Null(guest.Services.MatchMaking.LeaveLobby(steps.LobbyId));
                steps.Reach(4);
                // Stays signed in until the host has finished its checks.
                steps.Wait(guest, 5);
                guest.Services.Shutdown();
            });
        }

        [Fact]
        public void OnlyTheHostChangesLobbySettings()
        {
            InLobby("lobby-rules", (host, session, steps) =>
            {
                steps.Wait(host, 3);
                session.SetMapID(new Suid(42));
                session.AutomatchState = AutomatchState.Searching;
                // The host's changes apply locally at once.
                Assert.Equal((new Suid(42), AutomatchState.Searching), (session.SelectedMapID, session.AutomatchState));
                steps.Reach(4);
                steps.Wait(host, 5);
            }, (guest, session, steps) =>
            {
                // The guest tries to change both settings before the host does; both changes are
                // ignored and the defaults remain.
                session.SetMapID(new Suid(7));
                session.AutomatchState = AutomatchState.MatchFound;
                Assert.Equal((Suid.Empty, AutomatchState.Idle), (session.SelectedMapID, session.AutomatchState));
                steps.Reach(3);
                steps.Wait(guest, 4);
                // After the host's changes (step 4), the guest ticks until the new map and
                // automatch state reach it.
                Assert.True(guest.Until(() => session.SelectedMapID == new Suid(42) && session.AutomatchState == AutomatchState.Searching, 10));
                steps.Reach(5);
            });
        }

        [Fact]
        public void GameplayFlagIsKeptAndUnknownLobbiesCannotBeLeft()
        {
            // A single signed-in player with no lobby, so no RunAll is needed.
            var player = new Player("lobby-flags");
            player.SignIn();
            // An unknown lobby id yields no leave request. Changing its host and advertising it
            // yield requests that fail, and the advertise request also has no result.
            Assert.Null(player.Services.MatchMaking.LeaveLobby("no-such-lobby"));
            Assert.Equal(RequestStatus.Failed, player.Run(player.Services.MatchMakingHost.ChangeLobbyHost("no-such-lobby", null, false)).Status);
            var advertise = player.Run(player.Services.MatchMakingHost.AdvertiseLobby("no-such-lobby", null));
            Assert.Equal((RequestStatus.Failed, null), (advertise.Status, advertise.Result));
            // SetInGameplay and IsInGamePlay round-trip both values.
            player.Services.MatchMaking.SetInGameplay(true);
            Assert.True(player.Services.MatchMaking.IsInGamePlay());
            player.Services.MatchMaking.SetInGameplay(false);
            Assert.False(player.Services.MatchMaking.IsInGamePlay());
            player.Services.Shutdown();
        }
    }
}
