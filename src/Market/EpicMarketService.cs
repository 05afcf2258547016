/*
 * Loads the market catalog through EpicGetMarketCatalogTask, stores the result as Catalog, and
 * announces it with OnMarketCatalogRetrieved. The attribute database is provided through IUse
 * binding and passed to each new task; it is null before Bind and after Unbind. Catalog stays null
 * until the first retrieval completes. After that it is never null, because a missing result is
 * replaced with an empty EpicMarketCatalog.
 */
using Carbon.Attributes;
using Carbon.Core;
using Carbon.Core.Services;
using Carbon.Online;
using Carbon.Online.Analytics;
using Carbon.Online.Market;
using Carbon.Online.Market.Attributes;
using Systems.Online.Epic.Market.Tasks;
using static Carbon.Core.Log;

namespace Systems.Online.Epic.Market {
        class EpicMarketService : ServiceProxy, IMarketService, IUse<IAttributeDatabase>  
        {
            public event OnMarketCatalogRetrieved OnMarketCatalogRetrieved = s => { };

            public IAttributeDatabase AttributeDatabase { get; private set; }

            private IMarketCatalog mMarketCatalog;

            public IMarketCatalog Catalog => mMarketCatalog;

            public EpicMarketService(EpicRunner runner)
                : base(runner, "market")
            {
            }


            public bool GetMarketCatalog()
            {
                // A task created before Bind receives a null attribute database.
                IRequest request = new EpicGetMarketCatalogTask(Runner, AttributeDatabase);
                request.StateChanged += HandleMarketCatalogRetrieved;
                return request.Execute();
            }

            /// <summary>
            /// A debug switch: when true, the task's result is discarded as if the download had
            /// failed.
            /// </summary>
            private static ConfigBoolVar sFakeFailLoadCatalog = new ConfigBoolVar("debug", "fake_load_catalog_failure",
                "if true, acts as if the catalog of items failed to download", false, null, null);

            private void HandleMarketCatalogRetrieved(IRequest request, RequestStatus state)
            {
                // Only completion is handled; the handler then unsubscribes, so each request is
                // handled once.
                if (!request.IsComplete()) return;
                request.StateChanged -= HandleMarketCatalogRetrieved;
                var catalogRequest = request.ResultCastAs<IMarketCatalog>();
                // With the debug switch on, a catalog kept from an earlier retrieval stays in
                // place; only a first load falls through to the empty catalog.
                if (!sFakeFailLoadCatalog.Value)
                {
                    mMarketCatalog = catalogRequest.Result;
                }

                if (mMarketCatalog == null)
                {
                    // Example: on a first load the result is null, so a new catalog built with
                    // string.Empty is stored, and listeners and EpicProfileInventory.FindItem get
                    // a non-null catalog.
                    mMarketCatalog = new EpicMarketCatalog(string.Empty);
                }

                OnMarketCatalogRetrieved(mMarketCatalog);
            }

            void IUse<IAttributeDatabase>.Bind(IAttributeDatabase service)
            {
                AttributeDatabase = service;
            }

            void IUse<IAttributeDatabase>.Unbind(IAttributeDatabase service)
            {
                AttributeDatabase = null;
            }
        }
    }
