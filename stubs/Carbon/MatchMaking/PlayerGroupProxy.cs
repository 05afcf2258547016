// Stand-in for the Carbon engine's player group proxy interface and its handlers: written from EpicPlayerGroupProxy.
using Carbon.Core.Collections;

namespace Carbon.Network
{
    public delegate void PlayerGroupProxyGroupCreatedHandler(ulong groupID);
    public delegate void PlayerGroupProxyPlayerJoinHandler(NetworkPlayerID playerID);
    public delegate void PlayerGroupProxyPlayerLeaveHandler(NetworkPlayerID playerID);
    public delegate void PlayerGroupProxyPlayerMessageHandler(NetworkPlayerID playerID, Message message);
    public delegate void PlayerGroupProxyHostMigratedHandler(ulong groupID, NetworkPlayerID previousHost, NetworkPlayerID newHost);

    public interface IPlayerGroupProxy
    {
        event PlayerGroupProxyGroupCreatedHandler OnGroupCreated;
        event PlayerGroupProxyPlayerJoinHandler OnPlayerJoin;
        event PlayerGroupProxyPlayerLeaveHandler OnPlayerLeave;
        event PlayerGroupProxyPlayerMessageHandler OnPlayerMessage;
        event PlayerGroupProxyHostMigratedHandler OnHostMigrated;

        bool IsClosed { get; set; }
        int MaxMemberCount { get; set; }
        Collection<NetworkPlayerID> MemberIDs { get; }

        bool Join();
        bool Create(int maxPlayers, bool startClosed);
        void Leave();
        bool Kick(NetworkPlayerID playerID);
        void Send(Message msg);
        void Send(NetworkPlayerID playerID, Message msg);
        bool IsMember(NetworkPlayerID playerID);
    }
}
