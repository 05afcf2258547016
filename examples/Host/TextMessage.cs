using Carbon.Core.IO.Streams;
using Carbon.Network;

namespace Host
{
    /// <summary>
    /// A session message of the host's own holding a text, sent to a lobby group or to one peer.
    /// </summary>
    public sealed class TextMessage : SessionMessageBase
    {
        public const MessageType Type = (MessageType)100;
        public string Text;
        public override MessageType UniqueType => Type;
        public override void Write(BinaryStreamWriter writer) { writer.WriteString(Text); }
        public override void Read(BinaryStreamReader reader) { Text = reader.ReadString(); }

        public static void Register(Player player)
        {
            player.Services.Networking.NetworkMessageFactory.Register(Type, () => new TextMessage());
        }
    }
}
