/*
 * Mutable market item that holds a catalog ID, an attribute ID, a name, an item type, a list of
 * virtual prices and a real-currency price.
 */
using Carbon.Online.Market;
using Epic.OnlineServices.Ecom;
using System;
using System.Collections.Generic;

namespace Systems.Online.Epic.Market
{
    public class EpicMarketItem : IMarketItem
    {
        public MarketCatalogItemID UniqueID { get; private set; }
        public string AttributeID { get; set; }
        public string Name { get; set; }
        public ItemType ItemType { get; set; }

        public List<MarketVirtualCurrency> VirtualPrices { get; }
        public ulong RealCurrencyPrice { get; set; }
        public string CurrencyCost { get; set; }

        /// <summary>
        /// Compares AttributeID with the argument ordinally, ignoring case, so "Gold" matches
        /// "gold". Two null values also compare as equal.
        /// </summary>
        public bool Equals(string attributeID)
        {
            return string.Compare(AttributeID, attributeID, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public EpicMarketItem(int uniqueID)
        {
            UniqueID = new MarketCatalogItemID(uniqueID);
            AttributeID = String.Empty;
            Name = String.Empty;

            VirtualPrices = new List<MarketVirtualCurrency>();
        }
    }
}
