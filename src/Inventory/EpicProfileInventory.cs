/*
 * In-memory profile inventory keyed by attribute ID. Lookups by catalog item ID first go through
 * the market catalog to get the item's AttributeID. Load replaces the dictionary with a new empty
 * one, so after a load every lookup misses and every quantity reads 0. Precondition: Load must run
 * before any lookup or Items access, because mProfileItems starts out null.
 */
using Carbon.Online.Inventory;
using Carbon.Online.Inventory.Attributes;
using Carbon.Online.Market;
using System.Collections.Generic;

namespace Systems.Online.Epic.Inventory
{
        class EpicProfileInventory : IProfileInventory
        {
        
            public IEnumerable<IProfileItem> Items => mProfileItems.Values;
    
            public int NumItemsInInventory => mProfileItems.Count;

            private readonly IMarketService mMarketService;
            private Dictionary<string, IProfileItem> mProfileItems;

            public EpicProfileInventory(IMarketService marketService)
            {
                mMarketService = marketService;
            }

            public int GetVirtualCurrencyAmount(int currencyType)
            {

                // The currency type number is used directly as a catalog item ID. Example: if type
                // 3 is not in the catalog or not owned, the method returns 0.
                var result = FindItem(new MarketCatalogItemID(currencyType));

                return result?.Quantity ?? 0;
            }

            public int OwnedQuantity(MarketCatalogItemID uniqueID)
            {
                var item = FindItem(uniqueID);

                if (item != null)
                    return item.Quantity;
                return 0;
            }

            public IProfileItem FindItem(MarketCatalogItemID uniqueID)
            {
                var marketItem = mMarketService.Catalog.GetItem(uniqueID);
                // An item that is not in the catalog gives null before the dictionary is checked.
                if (marketItem == null) return null;
                mProfileItems.TryGetValue(marketItem.AttributeID, out var result);

                return result;
            }

            /// <summary>
            /// Skips the catalog and looks up the attribute ID directly.
            /// </summary>
            public IProfileItem FindItemByAttributeID(string attributeID)
            {
                mProfileItems.TryGetValue(attributeID, out var result);
                return result;
            }

            internal bool Load()
            {
                var numInventoryLines = 0;
                // Creates the dictionary with capacity 0; any earlier contents are dropped.
                mProfileItems = new Dictionary<string, IProfileItem>(numInventoryLines);
                return true;
            }

        }

    
}
