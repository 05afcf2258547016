/*
 * Holds a market catalog for one currency code: a list of virtual currency items and a list of
 * regular items, each searched linearly by unique ID, and the regular list also by attribute ID.
 * The constructor stores the code and picks a matching .NET culture. It also derives a factor that
 * turns prices given in minor units into whole currency units. Load empties the regular item list
 * and returns the result of ReverseLookupParentAttributes.
 */
using Carbon.Online.Market;
using Epic.OnlineServices.Ecom;
using System;
using System.Collections.Generic;

namespace Systems.Online.Epic.Market
{
    class EpicMarketCatalog : IMarketCatalog
    {
        /// <summary>
        /// Orders market items by ascending UniqueID, using that ID's CompareTo.
        /// </summary>
        private class MarketItemComparer : IComparer<IMarketItem>
        {
            public int Compare(IMarketItem x, IMarketItem y)
            {
                return (x.UniqueID.CompareTo(y.UniqueID));
            }
        }

        public IEnumerable<IMarketItem> VirtualCurrencies { get { return mVirtualCurrencyItems; } }
        public IEnumerable<IMarketItem> Items { get { return mItems; } }

        /// <summary>
        /// Returns the first virtual currency item whose UniqueID equals the argument, or null when
        /// none does. The regular item list is not searched here.
        /// </summary>
        public IMarketItem GetVirtualCurrencyItem(MarketCatalogItemID uniqueID)
        {
            foreach (IMarketItem item in mVirtualCurrencyItems)
            {
                if (item.UniqueID == uniqueID)
                {
                    return item;
                }
            }

            return null;
        }

        public IMarketItem GetItem(MarketCatalogItemID uniqueID)
        {
            foreach (IMarketItem item in mItems)
            {
                if (item.UniqueID == uniqueID)
                {
                    return item;
                }
            }

            return null;
        }

        /// <summary>
        /// Matching goes through item.Equals(string), so each item decides what counts as a match.
        /// The first match in list order wins, and null is returned when nothing matches.
        /// </summary>
        public IMarketItem GetItemByAttributeID(string attributeID)
        {
            foreach (IMarketItem item in mItems)
            {
                if (item.Equals(attributeID))
                {
                    return item;
                }
            }

            return null;
        }

        private readonly List<IMarketItem> mVirtualCurrencyItems = new List<IMarketItem>();
        private readonly List<IMarketItem> mItems = new List<IMarketItem>();

        public string CurrencyCode { get; private set; } = String.Empty;
        private readonly System.Globalization.CultureInfo mCultureInfo = null;

        /// <summary>
        /// Multiplier from minor currency units to whole units. The constructor always overwrites
        /// the 0 initializer, with 1 or with 1 / 10^digits.
        /// </summary>
        private decimal mCurrencyDecimalConverter = 0;

        public EpicMarketCatalog(string currencyCode)
        {
            CurrencyCode = currencyCode;
            // GetCultureInfo sets mCurrencyDecimalConverter through its out parameter. The field
            // is therefore set even when no culture matches and null is returned, in which case it
            // stays 1.
            mCultureInfo = GetCultureInfo(currencyCode, out mCurrencyDecimalConverter);
        }

        public bool Load(uint expectedNumberOfDefinitions, Carbon.Attributes.IAttributeDatabase attributeDatabase)
        {
            mItems.Clear();

            return ReverseLookupParentAttributes(attributeDatabase);
        }

        private bool ReverseLookupParentAttributes(Carbon.Attributes.IAttributeDatabase attributeDatabase)
        {
            return true;
        }

        /// <summary>
        /// Collects every specific culture whose region's ISO currency symbol equals the code,
        /// compared case-sensitively. It prefers the current culture, then one with the same
        /// two-letter language, then the first one found. For a culture whose currency uses 2
        /// decimal digits, the converter becomes 1 / 10^2 = 0.01; with 0 digits it stays 1.
        /// </summary>
        private System.Globalization.CultureInfo GetCultureInfo(string currencyCode, out decimal currencyDecimalConverter)
        {
            List<System.Globalization.CultureInfo> possibleCultures = new List<System.Globalization.CultureInfo>();
            currencyDecimalConverter = Decimal.One;

            System.Globalization.CultureInfo[] cultures = System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.SpecificCultures);

            foreach (System.Globalization.CultureInfo cultureInfo in cultures)
            {
                System.Globalization.RegionInfo regionInfo = new System.Globalization.RegionInfo(cultureInfo.Name);

                if (regionInfo.ISOCurrencySymbol == currencyCode)
                {
                    possibleCultures.Add(cultureInfo);
                }
            }

            System.Globalization.CultureInfo chosenCulture;

            //Look if the current culture is available
            chosenCulture = possibleCultures.Find(x => x.Equals(System.Globalization.CultureInfo.CurrentCulture));

            //Look if the current culture language is available
            chosenCulture = chosenCulture ?? possibleCultures.Find(x => x.TwoLetterISOLanguageName == System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

            //Choose the first
            if (chosenCulture == null && possibleCultures.Count > 0)
            {
                chosenCulture = possibleCultures[0];
            }

            if (chosenCulture != null)
            {
                //Currency numbers are expresses as integer numbers. For example, $9.99 is expressed as 999. So we need to convert it from currency minor units to actual currency units.
                if (chosenCulture.NumberFormat.CurrencyDecimalDigits > 0)
                {
                    currencyDecimalConverter = currencyDecimalConverter / (decimal)Math.Pow(10, chosenCulture.NumberFormat.CurrencyDecimalDigits);
                }

                return chosenCulture;
            }

            return null;
        }
    }
}
