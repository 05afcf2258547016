using Carbon.Core;

namespace Systems.Debugging
{
    /// <summary>
    /// The product's log channels, as engine log channels.
    /// </summary>
    public static class Channel
    {
        public const Log.Channel Network = Log.Channel.Network;
    }
}
