// Stand-in for the Carbon engine's authentication, profile, storage, social, analytics and UGC service interfaces: written from their callers.
using System.Collections.Generic;
using System.IO;
using Carbon.Online.Authentication;
using Carbon.Online.Profile;
using Carbon.Online.UGC;

namespace Carbon.Online.Authentication
{
    public interface IAuthenticationClaim
    {
    }

    public interface IOnlineSession
    {
        bool Load();
    }

    public interface IAuthenticationService
    {
        IRequest<IOnlineSession> AuthenticateSession(IAuthenticationClaim token);
    }
}

namespace Carbon.Online.Profile
{
    public delegate void OnPlayerProfileChanged(IPlayerProfile profile);

    public interface IPlayerAvatar
    {
        int Width { get; }
        int Height { get; }
        byte[] RawData { get; }
        string AssetDescriptor { get; }
        bool IsVaid { get; }
        bool Load(int avatarHandle);
    }

    public interface IPlayerProfile
    {
        string Id { get; }
        string DisplayName { get; }
        IPlayerAvatar Avatar { get; }
    }

    public interface IProfileService
    {
        event OnPlayerProfileChanged OnPlayerProfileChanged;
        IRequest<IPlayerProfile> GetPlayerProfile();
    }
}

namespace Carbon.Online.Storage
{
    public interface IStorageObject
    {
        string Id { get; }
        string Filename { get; }
        Stream Data { get; }
    }

    public interface IStorageService
    {
        IRequest<EmptyResponse> DownloadStorageObject(string playerId, string filename, string fileDir);
        IRequest<IStorageObject> GetStorageObject(string playerId, string filename);
        IRequest<string> UploadStorageObject(string playerId, string filename, Stream data);
    }
}

namespace Carbon.Online.Social
{
    public interface ISocialService
    {
        IRequest<EmptyResponse> AddFriend(string friendId);
        IRequest<IEnumerable<IPlayerProfile>> GetFriendList();
        IRequest<EmptyResponse> RemoveFriend(string friendId);
    }
}

namespace Carbon.Online.Analytics
{
    public interface IMetric
    {
    }

    public interface IAnalyticsService
    {
        IRequest<EmptyResponse> PublishMetrics(IEnumerable<IMetric> metrics);
    }
}

namespace Carbon.Online.UGC
{
    public class UGCItemInfo
    {
    }

    public delegate void OnItemStatusChange(UGCItemInfo item, bool installed);

    public interface IUGCService
    {
        bool IsConnected { get; }
        string PlatformName { get; }
        string PlatformAgreementText { get; }
        event OnItemStatusChange OnItemStatusChange;
        IRequest<ulong> CreateItem();
        IRequest<EmptyResponse> EditItem(UGCItemInfo itemInfo, string changeInfo);
        IRequest<EmptyResponse> DeleteItem(ulong itemID);
        IRequest<IEnumerable<UGCItemInfo>> RetrieveInstalledItems();
        IRequest<IEnumerable<UGCItemInfo>> QueryUserPublishedItemsByKeyValueTag(string key, string value);
        IRequest<IEnumerable<UGCItemInfo>> QueryAllItemsByKeyValueTag(string key, string value);
        IRequest<IEnumerable<UGCItemInfo>> QueryAllItemsByText(string text);
        void ViewItem(ulong itemID);
        void ViewPlatformTerms();
    }
}
