/*
 * Signs one player in, runs a sequence of service calls and prints each result. The market catalog
 * is requested twice through an event that sets a variable, and the second pass prints whether the
 * same catalog reference came back. The inventory arrives the same way through its own event, and
 * installed UGC items go through Run. The remaining requests are only executed, never ticked, so
 * their printed status and error show what Execute alone reports.
 */
using System;
using System.Linq;
using Carbon.Core;
using Carbon.Network;
using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using Carbon.Online.UGC;

namespace Host
{
    public static partial class Program
    {
        /// <summary>
        /// services NAME [--debug.fake_load_catalog_failure=true]: signs in, fetches the market catalog
        /// and the inventory (with its lookups), the installed UGC items, and runs every request that
        /// has no backend here.
        /// </summary>
        static void Services(string[] args)
        {
            Player.RunAll(() =>
            {
                var player = new Player(args[0]);
                var services = player.Services;
                player.SignIn();

                // catalog is cleared before each request and set by the event, so each Until waits
                // for a fresh delivery, while previous keeps the first pass's catalog for the
                // reference comparison.
                IMarketCatalog catalog = null, previous = null;
                services.Market.OnMarketCatalogRetrieved += c => catalog = c;
                for (int i = 0; i < 2; i++)
                {
                    previous = catalog;
                    catalog = null;
                    Console.WriteLine($"GetMarketCatalog: {services.Market.GetMarketCatalog()} fake failure={GlobalOptions.Raw.GetBool("debug.fake_load_catalog_failure", false)}");
                    // Until runs for its default 30 seconds; if no catalog arrives, the ?.
                    // operators print empty fields instead of throwing.
                    player.Until(() => catalog != null);
                    Console.WriteLine($"catalog: currency='{catalog?.CurrencyCode}' items={catalog?.Items.Count()} virtual currencies={catalog?.VirtualCurrencies.Count()} same as the previous one={catalog == previous}");
                }

                IProfileInventory inventory = null;
                services.Inventory.OnProfileInventoryRetrieved += i => inventory = i;
                Console.WriteLine($"GetProfileInventory: {services.Inventory.GetProfileInventory()}");
                player.Until(() => inventory != null);
                // When no item matches, the ?? prints the text "null" in place of an empty field.
                Console.WriteLine($"inventory: items={inventory?.NumItemsInInventory} OwnedQuantity(7)={inventory?.OwnedQuantity(new MarketCatalogItemID(7))} GetVirtualCurrencyAmount(1)={inventory?.GetVirtualCurrencyAmount(1)} FindItemByAttributeID(sword)={inventory?.FindItemByAttributeID("sword")?.ToString() ?? "null"}");

                var installed = player.Run(services.UGC.RetrieveInstalledItems());
                Console.WriteLine($"RetrieveInstalledItems: {installed.Status} items={installed.Result?.Count()}");

                // Each service call creates its request object as this array is built, and the
                // loop below executes them in array order. ChangeLobbyHost gets the local player
                // ID and true for the argument its label calls leaveLobby.
                var none = new (string, IRequest)[]
                {
                    ("PublishMetrics", services.Analytics.PublishMetrics(null)),
                    ("AddFriend", services.Social.AddFriend("friend")),
                    ("GetFriendList", services.Social.GetFriendList()),
                    ("RemoveFriend", services.Social.RemoveFriend("friend")),
                    ("UpdatePlayerLeaderboard", services.Statistics.UpdatePlayerLeaderboard("board", 10, new int[0])),
                    ("GetPlayerLeaderboard", services.Statistics.GetPlayerLeaderboard("board", 0, 10, false)),
                    ("GetPlayerLeaderboardAround", services.Statistics.GetPlayerLeaderboardAround(args[0], "board", 10, false)),
                    ("SetAchievement", services.Statistics.SetAchievement("achievement")),
                    ("CreateItem", services.UGC.CreateItem()),
                    ("EditItem", services.UGC.EditItem(new UGCItemInfo(), "change")),
                    ("DeleteItem", services.UGC.DeleteItem(1)),
                    ("QueryUserPublishedItemsByKeyValueTag", services.UGC.QueryUserPublishedItemsByKeyValueTag("key", "value")),
                    ("QueryAllItemsByKeyValueTag", services.UGC.QueryAllItemsByKeyValueTag("key", "value")),
                    ("QueryAllItemsByText", services.UGC.QueryAllItemsByText("text")),
                    ("FindLobby", services.MatchMaking.FindLobby(1, "playlist", null)),
                    ("AuthenticatePlayer", services.MatchMakingHost.AuthenticatePlayer("lobby", "token")),
                    ("RemovePlayer", services.MatchMakingHost.RemovePlayer("lobby", "player")),
                    ("InvitePlayer", services.MatchMaking.InvitePlayer("lobby")),
                    ("ChangeLobbyHost(leaveLobby)", services.MatchMakingHost.ChangeLobbyHost("lobby", NetworkPlayerIDManager.Instance.LocalPlayerID, true)),
                };
                foreach (var (name, request) in none)
                {
                    // Execute's return value and the status are printed at once, with no Tick
                    // between them, so only what Execute sets right away shows.
                    bool executed = request.Execute();
                    Console.WriteLine($"{name}: Execute={executed} {request.Status} \"{request.Error?.Message}\" (no tick)");
                }
                services.Shutdown();
            });
        }
    }
}
