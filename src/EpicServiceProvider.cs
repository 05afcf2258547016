/*
 * Builds the Epic implementation of the online services. It creates one runner from fixed
 * settings, starts it, and builds every service on that shared runner, passing in the services
 * each one depends on. Construction follows those dependencies: authentication comes before
 * statistics, profile, storage and matchmaking, and market comes before inventory. Update drives
 * the runner's result stage and the services' own updates, while the runner's network stage is
 * reached only through the delegate given to the network service. Shutdown stops the network
 * service first, then the services that have a Stop, and the runner last.
 */
using Carbon.Attributes;
using Carbon.Core.Pipeline;
using Carbon.Core.Services;
using Carbon.Network;
using Carbon.Online;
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
using Analytics = Systems.Online.Epic.Analytics;
using Authentication = Systems.Online.Epic.Authentication;
using Inventory = Systems.Online.Epic.Inventory;
using Market = Systems.Online.Epic.Market;
using MatchMaking = Systems.Online.Epic.MatchMaking;
using Profile = Systems.Online.Epic.Profile;
using Social = Systems.Online.Epic.Social;
using Statistics = Systems.Online.Epic.Statistics;
using StorageService = Systems.Online.Epic.Storage.StorageService;
using UGC = Systems.Online.Epic.UGC;

namespace Systems.Online.Epic
{
    public class EpicServiceProvider : IOnlineServices, IPresUpdate, IUse<IAttributeDatabase>, IUse<ILevelMetadataService>
    {
        private readonly EpicRunner mRunner;
        private readonly ConfigSettings mConfig;

        private readonly Analytics.AnalyticsService mAnalytics;
        private readonly Authentication.AuthenticationService mAuthentication;
        private readonly Inventory.EpicProfileInventoryService mProfileInventory;
        private readonly Market.EpicMarketService mMarket;
        private readonly MatchMaking.MatchMakingService mMatchMaking;
        private readonly Profile.EpicProfileService mProfile;
        private readonly Social.SocialService mSocial;
        private readonly Statistics.StatisticsService mStatistics;
        private readonly StorageService mStorage;
        private Network.EpicNetworkService mNetworkService;
        private readonly UGC.UGCService mUGC;

        public string Name => "Epic Online Services";
        internal ConfigSettings Config => mConfig;
        internal EpicRunner Runner => mRunner;

        /// <summary>
        /// True only while the runner holds a live platform; unlike Status, it follows later starts
        /// and stops.
        /// </summary>
        public bool Ready => Runner.IsAlive;

        public OnlineServiceStatus Status { get; set; }

        public INetworkService Networking => mNetworkService;

        public IAnalyticsService Analytics => mAnalytics;

        public IAuthenticationService Authentication => mAuthentication;

        public IProfileInventoryService Inventory => mProfileInventory;

        public IMarketService Market => mMarket;

        /// <summary>
        /// Both matchmaking roles are served by the same object.
        /// </summary>
        public IMatchMakingClientService MatchMaking => mMatchMaking;

        public IMatchMakingHostService MatchMakingHost => mMatchMaking;

        public IProfileService Profiles => mProfile;

        public ISocialService Social => mSocial;

        public IStatisticsService Statistics => mStatistics;

        public IStorageService Storage => mStorage;

        public IUGCService UGC => mUGC;

        public EpicServiceProvider()
        {
            mConfig = new ConfigSettings
            {
                ProductId = "YOUR_PRODUCT_ID",
                SandboxId = "YOUR_SANDBOX_ID",
                DeploymentId = "YOUR_DEPLOYMENT_ID",
                ClientId = "YOUR_CLIENT_ID",
                ClientSecret = "YOUR_CLIENT_SECRET"
            };
            mRunner = new EpicRunner(mConfig);
            // Started before any service exists, so the Status chosen below reflects whether
            // platform creation succeeded.
            mRunner.Start();

            mAnalytics = new Analytics.AnalyticsService(mRunner);
            mAuthentication = new Authentication.AuthenticationService(mRunner);
            mMarket = new Market.EpicMarketService(mRunner);
            mProfileInventory = new Inventory.EpicProfileInventoryService(mRunner, mMarket);
            mStatistics = new Statistics.StatisticsService(mRunner, mAuthentication);
            mProfile = new Profile.EpicProfileService(mRunner, mAuthentication);
            mMatchMaking = new MatchMaking.MatchMakingService(mRunner, mProfile, mAuthentication);
            mSocial = new Social.SocialService(mRunner);
            mStorage = new StorageService(mRunner, mAuthentication);
            mUGC = new UGC.UGCService(mRunner);

            // Passing the private UpdateNetwork lets the network service decide when the runner
            // admits tasks and ticks the platform; nothing else in this class calls it.
            mNetworkService = new Network.EpicNetworkService(mRunner, UpdateNetwork, mAuthentication, mProfile);

            // Set here because matchmaking is built before the network service exists.
            mMatchMaking.NetworkService = mNetworkService;

            // Decided once here; this class does not revise it if a later EnqueueTask starts the
            // runner.
            Status = Ready ? OnlineServiceStatus.Running : OnlineServiceStatus.Inactive;
        }

        public void Shutdown()
        {
            // Nulled after shutdown, so a second Shutdown and SetDebugPlayerPing skip it and
            // Networking then returns null.
            if (mNetworkService != null)
            {
                mNetworkService.Shutdown();
                mNetworkService = null;
            }

            mUGC.Stop();

            mMatchMaking.Stop();
            mStatistics.Stop();
            mProfile.Stop();

            // Stopped last, after every service that was given it.
            mRunner.Stop();
        }

        private void UpdateNetwork()
        {
            mRunner.UpdateNetwork();
        }

        public void Update()
        {
            // Runner first: tasks finished by the last network tick reach FinalizeState, and their
            // callbacks run, before the services' own updates this frame.
            mRunner.Update();
            mMatchMaking.Update();
            mStatistics.Update();
            mProfileInventory.Update();
            mUGC.Update();
        }

        public void SetDebugPlayerPing(IDebugPlayerPing playerPing)
        {
            if (mNetworkService != null)
            {
                mNetworkService.SetDebugPlayerPing(playerPing);
            }
        }

        #region dependency injection
        /// <summary>
        /// Forwarded through explicit interface casts to the three services that take the attribute
        /// database.
        /// </summary>
        void IUse<IAttributeDatabase>.Bind(IAttributeDatabase service)
        {
            ((IUse<IAttributeDatabase>)mMatchMaking).Bind(service);
            ((IUse<IAttributeDatabase>)mMarket).Bind(service);
            ((IUse<IAttributeDatabase>)mStatistics).Bind(service);
        }

        void IUse<IAttributeDatabase>.Unbind(IAttributeDatabase service)
        {
            ((IUse<IAttributeDatabase>)mMatchMaking).Unbind(service);
            ((IUse<IAttributeDatabase>)mMarket).Unbind(service);
            ((IUse<IAttributeDatabase>)mStatistics).Unbind(service);
        }

        /// <summary>
        /// Only matchmaking takes level metadata.
        /// </summary>
        void IUse<ILevelMetadataService>.Bind(ILevelMetadataService service)
        {
            ((IUse<ILevelMetadataService>)mMatchMaking).Bind(service);
        }

        void IUse<ILevelMetadataService>.Unbind(ILevelMetadataService service)
        {
            ((IUse<ILevelMetadataService>)mMatchMaking).Unbind(service);
        }
        #endregion
    }
}
