/*
 * Fetches the profile inventory through EpicGetProfileInventoryTask and announces the result
 * through one of two events. Each request appends an entry to mPendingInventoryUpdates, with null
 * meaning a plain fetch. Each completion removes the first entry: null raises
 * OnProfileInventoryRetrieved, and any other entry raises OnProfileInventoryChanged. The pairing
 * relies on tasks completing in the order they were requested. Grant, consume and purchase return
 * false or null and send no request.
 */
using Carbon.Online;
using Carbon.Online.Inventory;
using Carbon.Online.Market;
using System.Collections.Generic;
using Systems.Online.Epic.Inventory.Tasks;

namespace Systems.Online.Epic.Inventory
{
    class EpicProfileInventoryService : ServiceProxy, IProfileInventoryService
    {
        /// <summary>
        /// Both events start with no-op handlers, so they are never null and can be raised without
        /// a check.
        /// </summary>
        public event OnProfileInventoryRetrieved OnProfileInventoryRetrieved = s => { };
        public event OnProfileInventoryChanged OnProfileInventoryChanged = (s, x) => { };

        public IProfileInventory Inventory => mProfileInventory;

        private EpicProfileInventory mProfileInventory;
        private readonly IMarketService mMarketService;

        private readonly List<IProfileInventoryUpdate> mPendingInventoryUpdates = new List<IProfileInventoryUpdate>();

        public EpicProfileInventoryService(EpicRunner runner, IMarketService marketService) : base(runner, "profileinventory")
        {
            mMarketService = marketService;
            mProfileInventory = new EpicProfileInventory(mMarketService);
        }

        public void Update() { }

        public bool GetProfileInventory()
        {
            return RequestInventoryHelper(null);
        }

        public bool GrantItem(MarketCatalogItemID uniqueID)
        {
            return false;
        }

        public bool ConsumeItem(MarketCatalogItemID uniqueID, int quantityToConsume)
        {
            return false;
        }

        public IRequest<IProfileInventoryUpdate> StartItemPurchase(MarketCatalogItemID uniqueID, PurchaseCurrencyType currencyTypeToPay)
        {
            return null;
        }

        private void HandleProfileInventoryRetrieved(IRequest request, RequestStatus state)
        {
            // Intermediate state changes are ignored; only a completed request is handled.
            if (!request.IsComplete()) return;

            // Unsubscribing stops any later state change from removing a second queue entry.
            request.StateChanged -= HandleProfileInventoryRetrieved;

            var inventoryRequest = request.ResultCastAs<IProfileInventory>();
            // The cast depends on the task's result being an EpicProfileInventory, which
            // EpicGetProfileInventoryTask provides.
            mProfileInventory = (EpicProfileInventory)inventoryRequest.Result;

            IProfileInventoryUpdate update;

            lock (mPendingInventoryUpdates)
            {
                // First in, first out. Example: GetProfileInventory is called twice, queuing
                // [null, null]; each completion removes one null and raises
                // OnProfileInventoryRetrieved.
                update = mPendingInventoryUpdates[0];
                mPendingInventoryUpdates.RemoveAt(0);
            }

            if (update == null)
            {
                OnProfileInventoryRetrieved(mProfileInventory);
            }
            else
            {
                OnProfileInventoryChanged(update, mProfileInventory);
            }
        }

        private bool RequestInventoryHelper(IProfileInventoryUpdate update)
        {
            lock (mPendingInventoryUpdates)
            {
                // The entry is added under the lock before Execute. A completion reported during
                // Execute on the same thread can re-enter the lock and still find the entry.
                mPendingInventoryUpdates.Add(update);
                IRequest request = new EpicGetProfileInventoryTask(Runner, mProfileInventory);
                request.StateChanged += HandleProfileInventoryRetrieved;
                return request.Execute();
            }
        }
    }
}
