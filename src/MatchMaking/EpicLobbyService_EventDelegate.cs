using Carbon.Online.MatchMaking;
using Epic.OnlineServices.Lobby;

namespace Systems.Online.Epic.MatchMaking
{
        /// <summary>
        /// Lobby event delegates, keyed by lobby ID as a string.
        /// </summary>
        public delegate void OnLobbyHostMigrated(string lobbyId);

        public delegate void OnLobbyMemberJoined(string lobbyId, string memberNo);

        public delegate void OnLobbyMemberLeft(string lobbyId, string memberNo);
    
}
