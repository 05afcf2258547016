using Carbon.Online.MatchMaking;
using Epic.OnlineServices.Lobby;

namespace Systems.Online.Epic.MatchMaking
{
        /// <summary>
        /// Lobby event delegates, keyed by lobby ID as a string.
        /// </summary>


    
}
