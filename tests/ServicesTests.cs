/*
 * Tests of the market, inventory and UGC services, and of services with no backend, each on its
 * own Player. FetchCatalog requests the market catalog, ticks until the event delivers one, and
 * returns it; the inventory test fetches the catalog first. The last test checks that a set of
 * requests fails at once with ServiceUnavailable and cannot be executed twice.
 */
using System.Linq;
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Carbon.Online.UGC;
using Host;
using Xunit;

namespace Systems.Online.Epic.Tests
{
    public class ServicesTests
    {
        /// <summary>
        /// Subscribes, requests the catalog, ticks the player for up to 5 seconds until the event
        /// fires, then unsubscribes so later fetches do not write into this call's variable.
        /// </summary>
        static IMarketCatalog FetchCatalog(Player player)
        {
            IMarketCatalog catalog = null;
            OnMarketCatalogRetrieved handler = c => catalog = c;
            player.Services.Market.OnMarketCatalogRetrieved += handler;
            Assert.True(player.Services.Market.GetMarketCatalog());
            Assert.True(player.Until(() => catalog != null, 5));
            player.Services.Market.OnMarketCatalogRetrieved -= handler;
            return catalog;
        }

        [Fact]
        public void CatalogEventHandsOnAnEmptyCatalogAndFakeFailureKeepsTheLastOne()
        {
            var player = new Player("services-market");
            IMarketCatalog first = FetchCatalog(player);
            // The first catalog has no items and an empty currency code.
            Assert.Empty(first.Items);
            Assert.Equal("", first.CurrencyCode);
            IMarketCatalog second = FetchCatalog(player);
            // Each fetch hands on a new catalog object, and the service keeps the latest one.
            Assert.NotSame(first, second);
            Assert.Same(second, player.Services.Market.Catalog);

            // Set globally rather than per thread, so the finally block must set it back for later
            // tests.
            GlobalOptions.Raw.Set("debug.fake_load_catalog_failure", "true");
            try
            {
                // A faked failure still raises the event, carrying the last catalog kept.
                Assert.Same(second, FetchCatalog(player));
            }
            finally
            {
                GlobalOptions.Raw.Set("debug.fake_load_catalog_failure", "false");
            }
        }

        [Fact]
        public void InventoryEventAndLookupsCountUnownedItemsAsZero()
        {
            var player = new Player("services-inventory");
            // The catalog is fetched before the inventory is requested.
            FetchCatalog(player);
            IProfileInventory inventory = null;
            player.Services.Inventory.OnProfileInventoryRetrieved += i => inventory = i;
            Assert.True(player.Services.Inventory.GetProfileInventory());
            Assert.True(player.Until(() => inventory != null, 5));

            // The inventory delivered by the event is the one the service keeps.
            Assert.Same(player.Services.Inventory.Inventory, inventory);
            Assert.Equal(0, inventory.NumItemsInInventory);
            // Items not owned count as zero, and a lookup of an unknown attribute gives null.
            Assert.Equal(0, inventory.OwnedQuantity(new MarketCatalogItemID(7)));
            Assert.Equal(0, inventory.GetVirtualCurrencyAmount(1));
            Assert.Null(inventory.FindItemByAttributeID("sword"));
        }

        [Fact]
        public void InstalledItemsCompleteWithNone()
        {
            var player = new Player("services-ugc");
            // Installed items complete successfully with an empty list.
            var request = player.Run(player.Services.UGC.RetrieveInstalledItems());
            Assert.Equal(RequestStatus.Success, request.Status);
            Assert.Empty(request.Result);
        }

        [Fact]
        public void RequestsWithoutBackendFailAtOnceWithoutTheRunner()
        {
            // Services of a player that is never signed in or ticked.
            var services = new Player("services-none").Services;
            // One request of each kind from the analytics, social, statistics, UGC, matchmaking
            // and matchmaking host services.
            IRequest[] requests =
            {
                services.Analytics.PublishMetrics(null),
                services.Social.AddFriend("f"), services.Social.GetFriendList(), services.Social.RemoveFriend("f"),
                services.Statistics.UpdatePlayerLeaderboard("b", 1, new int[0]), services.Statistics.GetPlayerLeaderboard("b", 0, 1, false),
                services.Statistics.GetPlayerLeaderboardAround("u", "b", 1, false), services.Statistics.SetAchievement("a"),
                services.UGC.CreateItem(), services.UGC.EditItem(new UGCItemInfo(), "c"), services.UGC.DeleteItem(1),
                services.UGC.QueryUserPublishedItemsByKeyValueTag("k", "v"), services.UGC.QueryAllItemsByKeyValueTag("k", "v"), services.UGC.QueryAllItemsByText("t"),
                services.MatchMaking.FindLobby(1, "p", null), services.MatchMaking.InvitePlayer("l"),
                services.MatchMakingHost.AuthenticatePlayer("l", "t"), services.MatchMakingHost.RemovePlayer("l", "p"),
                services.MatchMakingHost.ChangeLobbyHost("l", null, true),
            };
            foreach (IRequest request in requests)
            {
                // Created is the starting value; any status raised replaces it.
                RequestStatus seen = RequestStatus.Created;
                request.StateChanged += (r, s) => seen = s;
                Assert.True(request.Execute());
                // Failed is raised during Execute itself, since it is checked right after with no
                // tick.
                Assert.Equal(RequestStatus.Failed, seen);
                Assert.Equal("Feature Unavailable.", request.Error.Message);
                Assert.Equal(ErrorReason.ServiceUnavailable, request.Error.Reason);
                // A request that has already failed cannot be executed again.
                Assert.False(request.Execute());
            }
        }
    }
}
