using Carbon.Online.MatchMaking;
using Epic.OnlineServices.Lobby;

namespace Systems.Online.Epic.MatchMaking
{
        // The lobby event delegates, keyed by lobby ID as a string, are the engine's
        // (Carbon.Online.MatchMaking): the ones declared here hid them from IAutomatchLobby.
}
