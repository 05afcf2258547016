// Stand-in for the Carbon engine's network messages and their factory: written from their callers.
using System;
using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    // Built-in types; the host gives its own session messages other values.
    public enum MessageType : ushort
    {
        None,
        ePlayerGroupPresence,
        eLobbyHostMigrate,
        eNetworkView,
    }

    public abstract class Message
    {
        public abstract MessageType UniqueType { get; }
        public abstract void Write(BinaryStreamWriter writer);
        public abstract void Read(BinaryStreamReader reader);
    }

    public abstract class SessionMessageBase : Message
    {
    }

    public class NetworkMessageFactory
    {
        readonly Dictionary<MessageType, Func<Message>> mCreators = new Dictionary<MessageType, Func<Message>>();

        public NetworkMessageFactory()
        {
            Register(MessageType.ePlayerGroupPresence, () => new PlayerGroupPresenceMessage());
            Register(MessageType.eLobbyHostMigrate, () => new LobbyHostMigrateMessage());
            Register(MessageType.eNetworkView, () => new NetworkViewMessage());
        }

        public void Register(MessageType type, Func<Message> create)
        {
            lock (mCreators)
            {
                mCreators[type] = create;
            }
        }

        // Null for a type nobody registered.
        public Message ConstructItem(MessageType type, BinaryStreamReader reader)
        {
            Func<Message> create;
            lock (mCreators)
            {
                mCreators.TryGetValue(type, out create);
            }
            if (create == null)
            {
                Log.Warning(Log.Channel.Network, "No message registered for type {0}", type);
                return null;
            }
            Message message = create();
            message.Read(reader);
            return message;
        }
    }

    public sealed class PlayerGroupPresenceMessage : Message
    {
        public enum PresenceStatus : byte
        {
            eJoined,
            eKicked,
        }

        public NetworkPlayerID PlayerID { get; private set; }
        public PresenceStatus Status { get; private set; }
        public ulong GroupId { get; private set; }
        public List<NetworkPlayerID> GroupMembers { get; set; }
        public override MessageType UniqueType => MessageType.ePlayerGroupPresence;

        internal PlayerGroupPresenceMessage()
        {
        }

        public PlayerGroupPresenceMessage(NetworkPlayerID playerID, PresenceStatus status, ulong groupId)
        {
            PlayerID = playerID;
            Status = status;
            GroupId = groupId;
        }

        public override void Write(BinaryStreamWriter writer)
        {
            writer.WritePlayerID(PlayerID);
            writer.WriteByte((byte)Status);
            writer.WriteUInt64(GroupId);
            NetworkViewMessage.WriteIDs(writer, GroupMembers);
        }

        public override void Read(BinaryStreamReader reader)
        {
            PlayerID = reader.ReadPlayerID();
            Status = (PresenceStatus)reader.ReadByte();
            GroupId = reader.ReadUInt64();
            GroupMembers = NetworkViewMessage.ReadIDs(reader);
        }
    }

    public sealed class LobbyHostMigrateMessage : Message
    {
        public NetworkPlayerID NewHost { get; private set; }
        public ulong GroupId { get; private set; }
        public override MessageType UniqueType => MessageType.eLobbyHostMigrate;

        internal LobbyHostMigrateMessage()
        {
        }

        public LobbyHostMigrateMessage(NetworkPlayerID newHost, ulong groupId)
        {
            NewHost = newHost;
            GroupId = groupId;
        }

        public override void Write(BinaryStreamWriter writer)
        {
            writer.WritePlayerID(NewHost);
            writer.WriteUInt64(GroupId);
        }

        public override void Read(BinaryStreamReader reader)
        {
            NewHost = reader.ReadPlayerID();
            GroupId = reader.ReadUInt64();
        }
    }

    // The peers that a connection manager has open, sent to them whenever that set changes.
    sealed class NetworkViewMessage : Message
    {
        public List<NetworkPlayerID> Peers { get; private set; }
        public override MessageType UniqueType => MessageType.eNetworkView;

        public NetworkViewMessage()
        {
        }

        public NetworkViewMessage(List<NetworkPlayerID> peers)
        {
            Peers = peers;
        }

        public override void Write(BinaryStreamWriter writer)
        {
            WriteIDs(writer, Peers);
        }

        public override void Read(BinaryStreamReader reader)
        {
            Peers = ReadIDs(reader);
        }

        internal static void WriteIDs(BinaryStreamWriter writer, List<NetworkPlayerID> ids)
        {
            writer.WriteUInt16((ushort)(ids == null ? 0 : ids.Count));
            if (ids != null)
            {
                foreach (NetworkPlayerID id in ids)
                    writer.WritePlayerID(id);
            }
        }

        internal static List<NetworkPlayerID> ReadIDs(BinaryStreamReader reader)
        {
            int count = reader.ReadUInt16();
            var ids = new List<NetworkPlayerID>(count);
            for (int i = 0; i < count; ++i)
                ids.Add(reader.ReadPlayerID());
            return ids;
        }
    }
}
