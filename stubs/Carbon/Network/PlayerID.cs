// Stand-in for the Carbon engine's network player ids and their per-thread manager: written from their callers.
using System;
using Carbon.Core;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    // A numeric id, or a product user id string whose ID is its 64-bit FNV-1a hash. ID 0 is invalid.
    public sealed class NetworkPlayerID : IEquatable<NetworkPlayerID>
    {
        public static readonly NetworkPlayerID kInvalidID = new NetworkPlayerID(0UL);

        readonly string mStringID;

        public ulong ID { get; }
        public uint IDUp => (uint)(ID >> 32);
        public uint IDLow => (uint)ID;

        public NetworkPlayerID(ulong id)
        {
            ID = id;
        }

        public NetworkPlayerID(string productUserId)
        {
            mStringID = productUserId;
            if (string.IsNullOrEmpty(productUserId))
                return;
            ulong hash = 14695981039346656037UL;
            foreach (char c in productUserId)
                hash = (hash ^ c) * 1099511628211UL;
            ID = hash;
        }

        public bool GetStringIDs(out string stringID)
        {
            stringID = mStringID;
            return stringID != null;
        }

        public bool Equals(NetworkPlayerID other)
        {
            return !ReferenceEquals(other, null) && other.ID == ID;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NetworkPlayerID);
        }

        public override int GetHashCode()
        {
            return ID.GetHashCode();
        }

        public override string ToString()
        {
            return mStringID ?? ID.ToString();
        }

        public static bool operator ==(NetworkPlayerID a, NetworkPlayerID b)
        {
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(NetworkPlayerID a, NetworkPlayerID b)
        {
            return !(a == b);
        }
    }

    public static class NetworkPlayerIDExtensions
    {
        public static bool IsValid(this NetworkPlayerID id)
        {
            return id != null && id.ID != 0;
        }

        public static bool IsLocalPlayer(this NetworkPlayerID id)
        {
            return id != null && NetworkPlayerIDManager.Instance != null && NetworkPlayerIDManager.Instance.IsLocalPlayer(id);
        }

        public static string GetDisplayName(this NetworkPlayerID id)
        {
            return NetworkPlayerIDManager.Instance != null ? NetworkPlayerIDManager.Instance.GetDisplayName(id ?? NetworkPlayerID.kInvalidID) : (id ?? NetworkPlayerID.kInvalidID).ToString();
        }

        // A kind byte (0 invalid, 1 numeric, 2 string), then the id.
        public static void WritePlayerID(this BinaryStreamWriter writer, NetworkPlayerID id)
        {
            string stringID = null;
            if (!id.IsValid())
                writer.WriteByte(0);
            else if (id.GetStringIDs(out stringID))
            {
                writer.WriteByte(2);
                writer.WriteString(stringID);
            }
            else
            {
                writer.WriteByte(1);
                writer.WriteUInt64(id.ID);
            }
        }

        public static NetworkPlayerID ReadPlayerID(this BinaryStreamReader reader)
        {
            switch (reader.ReadByte())
            {
                case 1:
                    return new NetworkPlayerID(reader.ReadUInt64());
                case 2:
                    return new NetworkPlayerID(reader.ReadString());
                default:
                    return NetworkPlayerID.kInvalidID;
            }
        }
    }

    // One manager per thread: each player runs on its own thread.
    public abstract class NetworkPlayerIDManager
    {
        [ThreadStatic] static NetworkPlayerIDManager sInstance;

        public static NetworkPlayerIDManager Instance { get => sInstance; set => sInstance = value; }

        protected IClock mClock;
        protected NetworkMessageFactory mMessageFactory;

        protected NetworkPlayerIDManager()
        {
            sInstance = this;
            ObservingPlayerID = NetworkPlayerID.kInvalidID;
        }

        public abstract NetworkPlayerID LocalPlayerID { get; }
        public abstract NetworkPlayerID ObservingPlayerID { get; set; }

        public virtual void Initialize(IClock clock, NetworkMessageFactory messageFactory)
        {
            mClock = clock;
            mMessageFactory = messageFactory;
        }

        public abstract NetworkPlayerID GetPlayerID(ulong id);
        public abstract string GetDisplayName(NetworkPlayerID playerID);
        public abstract bool IsLocalPlayer(NetworkPlayerID playerID);
    }
}
