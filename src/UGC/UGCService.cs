/*
 * UGC service for the Epic backend in which only RetrieveInstalledItems returns a working task.
 * The other request methods return UnimplementedTask instances, which fail with the
 * feature-unavailable error when executed. IsConnected follows the runner's IsAlive, and Stop,
 * Update, ViewItem and ViewPlatformTerms do no work.
 */
using Carbon.Online;
using Carbon.Online.UGC;
using System.Collections.Generic;
using Systems.Online.Epic.UGC.Tasks;

namespace Systems.Online.Epic.UGC
{
    internal class UGCService : ServiceProxy, IUGCService
    {
        private const string kPlatformName = "";
        private const string kPlatformAgreementText = "";

        private Queue<KeyValuePair<UGCItemInfo, bool>> mChangedItemStatuses;

        public bool IsConnected
        {
            get
            {
                return Runner.IsAlive;
            }
        }

        public string PlatformName => kPlatformName;

        public string PlatformAgreementText => kPlatformAgreementText;

        /// <summary>
        /// Starts with an empty handler, so raising it needs no null check.
        /// </summary>
        public event OnItemStatusChange OnItemStatusChange = (UGCItemInfo s, bool x) => { return; };

        public UGCService(EpicRunner runner) : base(runner, "ugc")
        {
            mChangedItemStatuses = new Queue<KeyValuePair<UGCItemInfo, bool>>();
        }

        public void Stop()
        {

        }

        public void Update()
        {

        }

        /// <summary>
        /// Returns a task that never reaches the runner; its Execute fails at once.
        /// </summary>
        public IRequest<ulong> CreateItem()
        {
            return new UnimplementedTask<ulong>();
        }

        public IRequest<EmptyResponse> EditItem(UGCItemInfo itemInfo, string changeInfo)
        {
            return new UnimplementedTask<EmptyResponse>();
        }

        public IRequest<EmptyResponse> DeleteItem(ulong itemID)
        {
            return new UnimplementedTask<EmptyResponse>();
        }

        public IRequest<IEnumerable<UGCItemInfo>> RetrieveInstalledItems()
        {
            return new RetrieveInstalledItemsTask(Runner);
        }

        public IRequest<IEnumerable<UGCItemInfo>> QueryUserPublishedItemsByKeyValueTag(string key, string value)
        {
            return new UnimplementedTask<IEnumerable<UGCItemInfo>>();
        }

        public IRequest<IEnumerable<UGCItemInfo>> QueryAllItemsByKeyValueTag(string key, string value)
        {
            return new UnimplementedTask<IEnumerable<UGCItemInfo>>();
        }

        public IRequest<IEnumerable<UGCItemInfo>> QueryAllItemsByText(string text)
        {
            return new UnimplementedTask<IEnumerable<UGCItemInfo>>();
        }

        public void ViewItem(ulong itemID)
        {

        }

        public void ViewPlatformTerms()
        {

        }
    }
}
