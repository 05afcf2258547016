// Stand-in for the Carbon engine's online services root (IOnlineServices): written from its callers.
using Carbon.Network;
using Carbon.Online.Analytics;
using Carbon.Online.Authentication;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Carbon.Online.MatchMaking;
using Carbon.Online.Profile;
using Carbon.Online.Social;
using Carbon.Online.Statistics;
using Carbon.Online.Storage;
using Carbon.Online.UGC;

namespace Carbon.Online
{
    public enum OnlineServiceStatus
    {
        Inactive,
        Running,
    }

    public delegate void ReceiveFriendInviteHandler(ulong lobbyId, ulong friendId);

    public interface IPresUpdate
    {
        void Update();
    }

    public interface IOnlineServices : IPresUpdate
    {
        string Name { get; }
        bool Ready { get; }
        OnlineServiceStatus Status { get; set; }
        INetworkService Networking { get; }
        IAnalyticsService Analytics { get; }
        IAuthenticationService Authentication { get; }
        IProfileInventoryService Inventory { get; }
        IMarketService Market { get; }
        IMatchMakingClientService MatchMaking { get; }
        IMatchMakingHostService MatchMakingHost { get; }
        IProfileService Profiles { get; }
        ISocialService Social { get; }
        IStatisticsService Statistics { get; }
        IStorageService Storage { get; }
        IUGCService UGC { get; }
        void Shutdown();
        void SetDebugPlayerPing(IDebugPlayerPing playerPing);
    }
}
