// Stands in for the EOS C# SDK: result codes, ids and notification subscriptions (Epic.OnlineServices).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Epic.OnlineServices
{
    public enum Result
    {
        /// <summary>
        /// Only Success has the SDK's number; the other codes are numbered in order here, unlike
        /// the SDK, so stored or logged numbers differ.
        /// </summary>
        Success = 0, NotFound, InvalidParameters, InvalidUser, InvalidAuth, AuthExpired, AuthInvalidRefreshToken, Canceled,
        AlreadyConfigured, LimitExceeded, UnexpectedError, LobbyNotOwner, LobbyTooManyPlayers, LobbyNotAllowed
    }

    public enum ComparisonOp { Equal, GreaterThan, Distance }
    public enum LoginStatus { NotLoggedIn, LoggedIn }

    // Ids are 32 lower-case hex characters; one made from anything else is not valid.
    public abstract class EosId
    {
        internal string mId;

        public bool IsValid() => mId != null && mId.Length == 32 && mId.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

        public Result ToString(out string outBuffer)
        {
            outBuffer = IsValid() ? mId : null;
            return outBuffer != null ? Result.Success : Result.InvalidParameters;
        }

        public override string ToString() => mId ?? string.Empty;
        public override bool Equals(object obj) => obj is EosId o && o.GetType() == GetType() && o.mId == mId;
        public override int GetHashCode() => (mId ?? string.Empty).GetHashCode();
        public static bool operator ==(EosId a, EosId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(EosId a, EosId b) => !(a == b);
        internal static string NewId() => Guid.NewGuid().ToString("N");
    }

    public sealed class ProductUserId : EosId
    {
        public ProductUserId() { }
        internal ProductUserId(string id) { mId = id; }
        public static ProductUserId FromString(string productUserIdString) => new ProductUserId(productUserIdString);
        internal static ProductUserId Of(string id) => id == null ? null : new ProductUserId(id);
    }

    public sealed class EpicAccountId : EosId
    {
        public EpicAccountId() { }
        internal EpicAccountId(string id) { mId = id; }
        public static EpicAccountId FromString(string accountIdString) => new EpicAccountId(accountIdString);
    }

    public sealed class ContinuanceToken { internal string AccountId; }

    // Subscriptions to one kind of notification on one platform; raised from that platform's Tick.
    internal sealed class Notifier<T>
    {
        static long sNextId;
        readonly Dictionary<ulong, (Func<T, bool> Accept, Action<T> Run)> mSubs = new();

        public ulong Add(Action<T> run, Func<T, bool> accept = null)
        {
            ulong id = run == null ? 0 : (ulong)Interlocked.Increment(ref sNextId);
            lock (mSubs) { if (id != 0) { mSubs[id] = (accept, run); } }
            return id;
        }

        public void Remove(ulong id) { lock (mSubs) { mSubs.Remove(id); } }

        // A subscription removed by an earlier handler is not called.
        public void Raise(T info)
        {
            ulong[] ids;
            lock (mSubs) { ids = mSubs.Keys.ToArray(); }
            foreach (ulong id in ids)
            {
                (Func<T, bool> Accept, Action<T> Run) s = default;
                lock (mSubs) { mSubs.TryGetValue(id, out s); }
                if (s.Run != null && (s.Accept == null || s.Accept(info))) { s.Run(info); }
            }
        }
    }
}
