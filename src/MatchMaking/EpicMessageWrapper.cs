using Carbon.Core;
using Carbon.Core.IO.Streams;
using Carbon.Network;

namespace Systems.Online.Epic.MatchMaking
{
    /// <summary>
    /// This is a file used to serialize data in chunks
    /// TargetID is used to provide local information about PlayerID
    /// It will not be serialized
    /// </summary>
    struct EpicMessageWrapper
    {
        /// <summary>
        /// The max size of an EpicMessage
        /// This include Header(4 byte) + EpicMessageHeader(12 byte) + ExtraSize
        /// Extra Size is used to store Timing information, serialization position concert, and custom message
        /// Determine it with Pooling
        /// </summary>
        public const int kMaxEpicMessageSize = 4096;

        private NetworkMessageFactory mMessageFactory;

        private NetworkPlayerID mTargetPlayer;
        private MessageType mMessageType;
        private Message mMessage;

        public NetworkPlayerID TargetPlayerID
        {
            get => mTargetPlayer;
            set => mTargetPlayer = value;
        }

        public Message Message
        {
            get => mMessage;
            // Setting Message does not update the stored type. Write takes the type from the
            // message itself, while ReadBody uses the one read by ReadHeader.
            set => mMessage = value;
        }

        public EpicMessageWrapper(NetworkMessageFactory factory)
        {
            mMessageFactory = factory;
            // Message stays null until ReadBody runs, so a wrapper made this way needs Message set
            // before Write.
            mTargetPlayer = NetworkPlayerID.kInvalidID;
            mMessageType = default(MessageType);
            mMessage = null;
        }

        public EpicMessageWrapper(NetworkMessageFactory factory, NetworkPlayerID targetPlayer, Message msg)
        {
            mMessageFactory = factory;
            mTargetPlayer = targetPlayer;
            mMessageType = msg.UniqueType;
            mMessage = msg;
        }

        /// <summary>
        /// This function write player id and messagetype in a stream into a format serializer
        /// By default, messagetype will take 2 byte rather than 4 byte in stream
        /// </summary>
        /// <param name="writer"> a big endian data stream </param>
        public void Write(BinaryStreamWriter writer)
        {
            // Field order must match ReadHeader followed by ReadBody: player id, a 2-byte type,
            // then the message body. Type values above 65535 do not survive the ushort cast.
            writer.WritePlayerID(mTargetPlayer);
            writer.WriteUInt16((ushort)mMessage.UniqueType);
            mMessage.Write(writer);
        }

        /// <summary>
        /// This function read player id and messagetype in a stream into selected format from serializer
        /// </summary>
        /// <param name="reader"> a big endian data stream </param>
        public void ReadHeader(BinaryStreamReader reader)
        {
            mTargetPlayer = reader.ReadPlayerID();
            // ReadHeader must run before ReadBody, which builds the message from the type stored
            // here. As this is a struct, calling it on a copy leaves the original's type unset.
            mMessageType = (MessageType)reader.ReadUInt16();
        }

        /// <summary>
        /// This function read message in a stream into a format serializer
        /// </summary>
        /// <param name="reader"> a big endian data stream </param>
        public void ReadBody(BinaryStreamReader reader)
        {
            mMessage = mMessageFactory.ConstructItem(mMessageType, reader);
        }
    }
}
