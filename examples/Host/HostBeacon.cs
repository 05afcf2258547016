/*
 * Holds a lobby beacon's fields as settable properties for the lobby, P2P and automatch commands
 * to fill and pass to CreateLobby, AdvertiseLobby or Automatch. Unless the caller sets them, a
 * beacon starts joinable, idle and of the Match type.
 */
using System.Collections.Generic;
using Carbon.Attributes;
using Carbon.Network;
using Carbon.Online.MatchMaking;

namespace Host
{
    /// <summary>
    /// A plain lobby beacon that the host fills to create, advertise or configure a lobby.
    /// </summary>
    public sealed class HostBeacon : ILobbyBeacon
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Build { get; set; }
        public LobbyJoinableState JoinState { get; set; } = LobbyJoinableState.Joinable;
        public string Playlist { get; set; }
        public int SlotsActive { get; set; }
        public int SlotsMaximum { get; set; }
        public string RankingStat { get; set; }
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>();
        /// <summary>
        /// KeyValues is a live view of Values, so entries added after construction, such as the
        /// lobby command's mode entry, are what the interface reports.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> KeyValues => Values;
        public Suid SelectedMapID { get; set; }
        public AutomatchState AutomatchState { get; set; } = AutomatchState.Idle;
        public NetworkPlayerID HostPlayerID { get; set; }
        public string HostPlayerName { get; set; }
        public bool IsHost { get; set; }
        public MatchType MatchType { get; set; } = MatchType.Match;
    }
}
