/*
 * Runs a lobby scenario on two threads, a host and a guest, each with its own provider, taking
 * turns through a shared Steps counter. The host reaches odd steps and the guest even ones, and
 * each side waits for the other's number before it acts. This fixes the order of the join, the
 * message, the visibility changes, the host handoff and the leave. The lobby and guest IDs are
 * captured variables that the host writes and that the guest and the callbacks read.
 */
using System;
using System.Linq;
using System.Threading;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.MatchMaking;

namespace Host
{
    public static partial class Program
    {
        /// <summary>
        /// lobby HOST GUEST: the host creates a lobby, the guest lists and joins it, the host sends a
        /// message, hides and shows the lobby, hands it to the guest, and the guest leaves.
        /// </summary>
        static void Lobby(string[] args)
        {
            // The same build and playlist go into the host's beacon and into every ListLobbies
            // call, so the listings are filtered on this lobby's values.
            const int build = 7;
            const string playlist = "lobby-demo";
            var steps = new Steps();
            string lobbyId = null;
            NetworkPlayerID guestId = null;
            // count runs a fresh ListLobbies as the given player and counts the entries whose ID
            // equals the lobby's. The guest calls it after the host advertises NotJoinable and
            // again after Joinable, so the two printed numbers show whether the listing follows
            // the join state.
            Func<Player, int> count = p => p.Run(p.Services.MatchMaking.ListLobbies(build, playlist, null, 0, 10)).Result.Count(b => b.Id == lobbyId);

            Player.RunAll(() =>
            {
                var host = new Player(args[0]);
                host.SignIn();
                Console.WriteLine($"{host.Name} profile: {host.Run(host.Services.Profiles.GetPlayerProfile()).Status}");
                TextMessage.Register(host);
                var beacon = new HostBeacon { Name = host.Name + "'s lobby", HostPlayerName = host.Name, Build = build, Playlist = playlist, SlotsMaximum = 4 };
                beacon.Values["mode"] = "duel";
                var created = host.Run(host.Services.MatchMakingHost.CreateLobby(beacon));
                ILobbySession session = created.Result;
                session.Create(beacon.SlotsMaximum, false);
                Console.WriteLine($"{host.Name} created: {created.Status} id={session.Id} name='{session.Name}' host={session.IsHost}");
                session.OnPlayerJoin += id => Console.WriteLine($"{host.Name} sees join: {id.GetDisplayName()}");
                session.OnPlayerLeave += id => Console.WriteLine($"{host.Name} sees leave: {id}{(id == guestId ? " (the guest)" : "")}");
                session.OnHostMigrated += (g, from, to) => Console.WriteLine($"{host.Name} sees host change to {to.GetDisplayName()}");
                // lobbyId is set after the handlers are attached and just before step 1, so the
                // guest, which waits for step 1 before listing, reads a set ID.
                lobbyId = session.Id;
                steps.Reach(1);

                steps.Wait(host, 2);
                // Both Members and MemberIDs must report two, because the guest's ID is taken next
                // as the one member that is not local.
                host.Until(() => session.Members.Count() == 2 && session.MemberIDs.Count == 2, 10);
                Console.WriteLine($"{host.Name} members: {string.Join(", ", session.Members.Select(m => m.DisplayName))}");
                // First throws if every member is local; the wait above is what makes a remote
                // member expected here.
                guestId = session.Members.Select(m => m.MemberNetworkID).First(id => !id.IsLocalPlayer());
                session.Send(new TextMessage { Text = "hello from " + host.Name });
                steps.Reach(3);

                steps.Wait(host, 4);
                // The same beacon object is advertised again with only JoinState changed, so its
                // name, slots and values stay as they were at creation.
                beacon.JoinState = LobbyJoinableState.NotJoinable;
                Console.WriteLine($"{host.Name} advertises NotJoinable: {host.Run(host.Services.MatchMakingHost.AdvertiseLobby(lobbyId, beacon)).Status}");
                steps.Reach(5);
                steps.Wait(host, 6);
                beacon.JoinState = LobbyJoinableState.Joinable;
                Console.WriteLine($"{host.Name} advertises Joinable: {host.Run(host.Services.MatchMakingHost.AdvertiseLobby(lobbyId, beacon)).Status}");
                steps.Reach(7);

                steps.Wait(host, 8);
                // The third argument is the one the services command labels leaveLobby. Here it is
                // false, and the host then waits until its own session reports that it is no
                // longer host before it reaches step 9.
                Console.WriteLine($"{host.Name} hands the lobby on: {host.Run(host.Services.MatchMakingHost.ChangeLobbyHost(lobbyId, guestId, false)).Status}");
                host.Until(() => !session.IsHost, 10);
                Console.WriteLine($"{host.Name} is host: {session.IsHost}");
                steps.Reach(9);

                steps.Wait(host, 10);
                // This waits for the guest's leave, made before step 10, to bring the member list
                // down to one.
                host.Until(() => session.MemberIDs.Count == 1, 10);
                // A null beacon is passed to AdvertiseLobby to leave. The LeaveLobby that follows
                // is not run, and its return is only compared with null to print whether the lobby
                // is still known.
                Console.WriteLine($"{host.Name} leaves through AdvertiseLobby(null): {host.Run(host.Services.MatchMakingHost.AdvertiseLobby(lobbyId, null)).Status}");
                Console.WriteLine($"{host.Name} leaves again: {(host.Services.MatchMaking.LeaveLobby(lobbyId) == null ? "unknown lobby" : "still known")}");
                host.Services.Shutdown();
            }, () =>
            {
                var guest = new Player(args[1]);
                guest.SignIn();
                Console.WriteLine($"{guest.Name} profile: {guest.Run(guest.Services.Profiles.GetPlayerProfile()).Status}");
                TextMessage.Register(guest);
                // Step 1 means that the host has created the lobby and published its ID.
                steps.Wait(guest, 1);
                var found = guest.Run(guest.Services.MatchMaking.ListLobbies(build, playlist, null, 0, 10));
                foreach (ILobbyBeacon b in found.Result)
                {
                    Console.WriteLine($"{guest.Name} lists: '{b.Name}' host={b.HostPlayerName} slots={b.SlotsActive}/{b.SlotsMaximum} values={string.Join(",", b.KeyValues.Select(kv => kv.Key + "=" + kv.Value))}");
                }
                // First picks the listed beacon whose ID is the host's, and throws if the listing
                // did not include it.
                var joined = guest.Run(guest.Services.MatchMaking.JoinLobby(found.Result.First(b => b.Id == lobbyId)));
                ILobbySession session = joined.Result;
                string text = null;
                session.OnPlayerJoin += id => Console.WriteLine($"{guest.Name} sees join: {id.GetDisplayName()}");
                session.OnPlayerLeave += id => Console.WriteLine($"{guest.Name} sees leave: {id}");
                // The handler only stores the text; the guest polls it after step 3 instead of
                // printing inside the callback.
                session.OnPlayerMessage += (id, m) => text = (m as TextMessage)?.Text;
                session.OnHostMigrated += (g, from, to) => Console.WriteLine($"{guest.Name} sees host change to {to.GetDisplayName()}");
                session.Join();
                Console.WriteLine($"{guest.Name} joined: {joined.Status} id={session.Id} host={session.IsHost}");
                guest.Until(() => session.Members.Count() == 2 && session.MemberIDs.Count == 2, 10);
                Console.WriteLine($"{guest.Name} members: {string.Join(", ", session.Members.Select(m => m.DisplayName))}");
                steps.Reach(2);

                steps.Wait(guest, 3);
                guest.Until(() => text != null, 10);
                Console.WriteLine($"{guest.Name} got message: {text}");
                steps.Reach(4);

                steps.Wait(guest, 5);
                Console.WriteLine($"{guest.Name} finds it while NotJoinable: {count(guest)}");
                steps.Reach(6);
                steps.Wait(guest, 7);
                Console.WriteLine($"{guest.Name} finds it while Joinable: {count(guest)}");
                steps.Reach(8);

                // No step is awaited here. The guest ticks until the handoff sent after step 8
                // makes it host, and only then waits for step 9.
                guest.Until(() => session.IsHost, 10);
                Console.WriteLine($"{guest.Name} is host: {session.IsHost}");
                steps.Wait(guest, 9);
                Console.WriteLine($"{guest.Name} leaves: {guest.Run(guest.Services.MatchMaking.LeaveLobby(lobbyId)).Status}");
                steps.Reach(10);
                guest.Services.Shutdown();
            });
        }
    }
}
