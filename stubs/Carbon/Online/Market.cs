// Stand-in for the Carbon engine's market and profile inventory interfaces: written from their callers.
using System;
using System.Collections.Generic;
using Carbon.Attributes;
using Carbon.Online.Inventory;
using Carbon.Online.Market;

namespace Carbon.Online.Market
{
    public readonly record struct MarketCatalogItemID(int Value) : IComparable<MarketCatalogItemID>
    {
        public int CompareTo(MarketCatalogItemID other)
        {
            return Value.CompareTo(other.Value);
        }
    }

    public struct MarketVirtualCurrency
    {
    }

    public enum ItemType
    {
        Durable,
        Consumable,
    }

    public interface IMarketItem
    {
        MarketCatalogItemID UniqueID { get; }
        string AttributeID { get; }
        string Name { get; }
        ItemType ItemType { get; }
        List<MarketVirtualCurrency> VirtualPrices { get; }
        ulong RealCurrencyPrice { get; }
        string CurrencyCost { get; }
        bool Equals(string attributeID);
    }

    public interface IMarketCatalog
    {
        string CurrencyCode { get; }
        IEnumerable<IMarketItem> VirtualCurrencies { get; }
        IEnumerable<IMarketItem> Items { get; }
        IMarketItem GetVirtualCurrencyItem(MarketCatalogItemID uniqueID);
        IMarketItem GetItem(MarketCatalogItemID uniqueID);
        IMarketItem GetItemByAttributeID(string attributeID);
        bool Load(uint expectedNumberOfDefinitions, IAttributeDatabase attributeDatabase);
    }

    public delegate void OnMarketCatalogRetrieved(IMarketCatalog catalog);

    public interface IMarketService
    {
        event OnMarketCatalogRetrieved OnMarketCatalogRetrieved;
        IAttributeDatabase AttributeDatabase { get; }
        IMarketCatalog Catalog { get; }
        bool GetMarketCatalog();
    }
}

namespace Carbon.Online.Market.Attributes
{
    internal static class NamespaceMarker
    {
    }
}

namespace Carbon.Online.Inventory
{
    public enum PurchaseCurrencyType
    {
        Real,
        Virtual,
    }

    public interface IProfileItem
    {
        int Quantity { get; }
    }

    public interface IProfileInventoryUpdate
    {
    }

    public interface IProfileInventory
    {
        IEnumerable<IProfileItem> Items { get; }
        int NumItemsInInventory { get; }
        int GetVirtualCurrencyAmount(int currencyType);
        int OwnedQuantity(MarketCatalogItemID uniqueID);
        IProfileItem FindItem(MarketCatalogItemID uniqueID);
        IProfileItem FindItemByAttributeID(string attributeID);
    }

    public delegate void OnProfileInventoryRetrieved(IProfileInventory inventory);
    public delegate void OnProfileInventoryChanged(IProfileInventoryUpdate update, IProfileInventory inventory);

    public interface IProfileInventoryService
    {
        event OnProfileInventoryRetrieved OnProfileInventoryRetrieved;
        event OnProfileInventoryChanged OnProfileInventoryChanged;
        IProfileInventory Inventory { get; }
        bool GetProfileInventory();
        bool GrantItem(MarketCatalogItemID uniqueID);
        bool ConsumeItem(MarketCatalogItemID uniqueID, int quantityToConsume);
        IRequest<IProfileInventoryUpdate> StartItemPurchase(MarketCatalogItemID uniqueID, PurchaseCurrencyType currencyTypeToPay);
    }
}

namespace Carbon.Online.Inventory.Attributes
{
    internal static class NamespaceMarker
    {
    }
}
