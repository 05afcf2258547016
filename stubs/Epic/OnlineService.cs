// An in-process stand-in of the Epic online service: one state, under one lock, shared by every PlatformInterface.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Epic.OnlineServices.Lobby;
using Epic.OnlineServices.Platform;
using LobbyAttribute = Epic.OnlineServices.Lobby.Attribute;

namespace Epic.OnlineServices
{
    internal sealed class LobbyState
    {
        public string Id, Owner;
        public uint Max;
        public LobbyPermissionLevel Permission;
        public List<string> Members = new();
        public List<LobbyAttribute> Attributes = new();
        public Dictionary<string, List<LobbyAttribute>> MemberAttributes = new();

        // Attributes are replaced, never changed in place, so a snapshot can share them.
        public LobbyState Clone()
        {
            var c = (LobbyState)MemberwiseClone();
            c.Members = Members.ToList();
            c.Attributes = Attributes.ToList();
            c.MemberAttributes = MemberAttributes.ToDictionary(kv => kv.Key, kv => kv.Value.ToList());
            return c;
        }
    }

    internal sealed class Packet
    {
        public string Sender, Socket;
        public byte Channel;
        public byte[] Data;
    }

    internal sealed class OnlineService
    {
        public static readonly OnlineService Instance = new();
        public readonly object Lock = new();

        // Accounts by name, names by account, accounts by access token, product users by account.
        public readonly Dictionary<string, string> AccountByName = new(), AccountName = new();
        public readonly Dictionary<string, string> AccountByToken = new(), ProductUser = new();
        // Product user -> the platform it is logged in on.
        public readonly Dictionary<string, PlatformInterface> Sessions = new();
        public readonly Dictionary<string, Dictionary<string, int>> Stats = new();
        public readonly Dictionary<string, Dictionary<string, byte[]>> Files = new();
        public readonly List<LobbyState> Lobbies = new();
        public readonly Dictionary<string, Queue<Packet>> Inbox = new();
        // Open P2P connections: both users and the socket.
        public readonly HashSet<(string, string, string)> Links = new();

        public static Result Check(bool valid) => valid ? Result.Success : Result.InvalidParameters;

        public static T At<T>(List<T> list, uint index) => list != null && index < list.Count ? list[(int)index] : default;

        public static string Id(EosId id) => id != null && id.IsValid() ? id.ToString() : null;

        public static (string, string, string) Link(string a, string b, string socket) => string.CompareOrdinal(a, b) < 0 ? (a, b, socket) : (b, a, socket);

        public static T Of<T>(Dictionary<string, T> map, string key) where T : new()
        {
            if (!map.TryGetValue(key, out T value)) { map[key] = value = new T(); }
            return value;
        }

        // Queues a notification for the platform that the user is logged in on. Called under Lock.
        public void PostTo(string user, Action<PlatformInterface> action)
        {
            if (user != null && Sessions.TryGetValue(user, out PlatformInterface platform)) { platform.Post(() => action(platform)); }
        }

        // A released platform's users are disconnected from their lobbies.
        public void Release(PlatformInterface platform)
        {
            lock (Lock)
            {
                foreach (string user in Sessions.Where(s => s.Value == platform).Select(s => s.Key).ToList())
                {
                    Lobbies.Where(l => l.Members.Contains(user)).ToList().ForEach(l => RemoveMember(l, user, LobbyMemberStatus.Disconnected));
                    Sessions.Remove(user);
                }
            }
        }

        #region Lobbies (called under Lock)

        public LobbyState Lobby(string lobbyId, string member)
            => Lobbies.Find(l => l.Id == lobbyId && (member == null || l.Members.Contains(member)));

        static bool Is(LobbyAttribute a, string key) => string.Equals(a.Data.Key, key, StringComparison.OrdinalIgnoreCase);

        public static LobbyAttribute Find(List<LobbyAttribute> list, string key) => list?.Find(a => Is(a, key));

        public static void Remove(List<LobbyAttribute> list, string key) { list.RemoveAll(a => Is(a, key)); }

        public static void Set(List<LobbyAttribute> list, LobbyAttribute attribute)
        {
            int i = list.FindIndex(a => Is(a, attribute.Data.Key));
            if (i < 0) { list.Add(attribute); } else { list[i] = attribute; }
        }

        public void Notify<T>(IEnumerable<string> to, Func<LobbyInterface, Notifier<T>> notifier, Func<T> info)
        {
            foreach (string member in to.ToList())
            {
                T i = info();
                PostTo(member, p => notifier(p.Lobby).Raise(i));
            }
        }

        public void Status(LobbyState lobby, string target, LobbyMemberStatus status, IEnumerable<string> to)
        {
            Notify(to, l => l.StatusReceived, () => new LobbyMemberStatusReceivedCallbackInfo { LobbyId = lobby.Id, TargetUserId = ProductUserId.Of(target), CurrentStatus = status });
        }

        // Promoted goes to every member; the lobby update (its owner changed) to all but the one who caused it.
        public void SetOwner(LobbyState lobby, string owner, string actor)
        {
            lobby.Owner = owner;
            Status(lobby, owner, LobbyMemberStatus.Promoted, lobby.Members);
            Notify(lobby.Members.Where(m => m != actor), l => l.UpdateReceived, () => new LobbyUpdateReceivedCallbackInfo { LobbyId = lobby.Id });
        }

        // Leave, kick and disconnect: the last member closes the lobby, an owner leaving hands it on.
        public void RemoveMember(LobbyState lobby, string user, LobbyMemberStatus status)
        {
            lobby.Members.Remove(user);
            lobby.MemberAttributes.Remove(user);
            if (lobby.Members.Count == 0)
            {
                Lobbies.Remove(lobby);
                return;
            }
            Status(lobby, user, status, status == LobbyMemberStatus.Kicked ? lobby.Members.Append(user) : lobby.Members);
            if (lobby.Owner == user) { SetOwner(lobby, lobby.Members[0], user); }
        }

        static string Text(LobbyAttribute a) => a == null ? null : a.Data.Value.AsUtf8 ?? a.Data.Value.AsInt64?.ToString();

        static double? Number(LobbyAttribute a) => double.TryParse(Text(a), NumberStyles.Float, CultureInfo.InvariantCulture, out double d) ? d : null;

        // By id: that lobby, or NotFound. Else the public-advertised lobbies matching every parameter (Equal as text,
        // GreaterThan and Distance as numbers), nearest first.
        public List<LobbyDetails> Search(string lobbyId, List<(LobbyAttribute, ComparisonOp)> parameters, uint maxResults, out Result result)
        {
            result = lobbyId != null && Lobby(lobbyId, null) == null ? Result.NotFound : Result.Success;
            if (lobbyId != null) { return new[] { LobbyDetails.Of(Lobby(lobbyId, null)) }.Where(d => d != null).ToList(); }
            var found = new List<(LobbyState Lobby, double Distance)>();
            foreach (LobbyState lobby in Lobbies.Where(l => l.Permission == LobbyPermissionLevel.Publicadvertised))
            {
                double distance = 0;
                bool match = true;
                foreach ((LobbyAttribute p, ComparisonOp op) in parameters)
                {
                    LobbyAttribute a = Find(lobby.Attributes, p.Data.Key);
                    double? x = Number(a), y = Number(p);
                    match &= op == ComparisonOp.Equal ? a != null && Text(a) == Text(p) : op == ComparisonOp.GreaterThan ? x > y : x.HasValue && y.HasValue;
                    distance += op == ComparisonOp.Distance && match ? Math.Abs(x.Value - y.Value) : 0;
                }
                if (match) { found.Add((lobby, distance)); }
            }
            return found.OrderBy(f => f.Distance).Take((int)Math.Min(maxResults, int.MaxValue)).Select(f => LobbyDetails.Of(f.Lobby)).ToList();
        }

        #endregion
    }
}
