// Stands in for the EOS C# SDK lobby interface (Epic.OnlineServices.Lobby).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Epic.OnlineServices.Lobby
{
    public enum LobbyPermissionLevel { Publicadvertised, Inviteonly }
    public enum LobbyAttributeVisibility { Public }
    public enum LobbyMemberStatus { Joined, Left, Disconnected, Kicked, Promoted, Closed }
    public class AttributeDataValue { public string AsUtf8; public long? AsInt64; }
    public class AttributeData { public string Key; public AttributeDataValue Value; }

    public class Attribute
    {
        public AttributeData Data;
        public LobbyAttributeVisibility Visibility;

        internal static Attribute Of(AttributeData d, LobbyAttributeVisibility visibility)
        {
            return string.IsNullOrEmpty(d?.Key) || d.Value == null ? null : new Attribute
            {
                Data = new AttributeData { Key = d.Key, Value = new AttributeDataValue { AsUtf8 = d.Value.AsUtf8, AsInt64 = d.Value.AsInt64 } },
                Visibility = visibility
            };
        }

        internal Attribute Copy() => Of(Data, Visibility);
    }

    public class CreateLobbyOptions
    {
        public ProductUserId LocalUserId;
        public uint MaxLobbyMembers;
        public LobbyPermissionLevel PermissionLevel;
        public bool PresenceEnabled, AllowInvites;
        public string BucketId;
    }

    public class JoinLobbyOptions { public LobbyDetails LobbyDetailsHandle; public ProductUserId LocalUserId; public bool PresenceEnabled; }
    public class LobbyMemberOptions { public string LobbyId; public ProductUserId LocalUserId; }
    public class LeaveLobbyOptions : LobbyMemberOptions { }
    public class UpdateLobbyModificationOptions : LobbyMemberOptions { }
    public class CopyLobbyDetailsHandleOptions : LobbyMemberOptions { }
    public class KickMemberOptions : LobbyMemberOptions { public ProductUserId TargetUserId; }
    public class PromoteMemberOptions : KickMemberOptions { }
    public class UpdateLobbyOptions { public LobbyModification LobbyModificationHandle; }
    public class CreateLobbySearchOptions { public uint MaxResults; }
    public class AddNotifyLobbyUpdateReceivedOptions { }
    public class AddNotifyLobbyMemberUpdateReceivedOptions { }
    public class AddNotifyLobbyMemberStatusReceivedOptions { }
    public class LobbyCallbackInfo { public Result ResultCode; public string LobbyId; }
    public class CreateLobbyCallbackInfo : LobbyCallbackInfo { }
    public class JoinLobbyCallbackInfo : LobbyCallbackInfo { }
    public class LeaveLobbyCallbackInfo : LobbyCallbackInfo { }
    public class UpdateLobbyCallbackInfo : LobbyCallbackInfo { }
    public class KickMemberCallbackInfo : LobbyCallbackInfo { }
    public class PromoteMemberCallbackInfo : LobbyCallbackInfo { }
    public class LobbySearchFindCallbackInfo { public Result ResultCode; }
    public class LobbyUpdateReceivedCallbackInfo { public string LobbyId; }
    public class LobbyMemberUpdateReceivedCallbackInfo : LobbyUpdateReceivedCallbackInfo { public ProductUserId TargetUserId; }
    public class LobbyMemberStatusReceivedCallbackInfo : LobbyMemberUpdateReceivedCallbackInfo { public LobbyMemberStatus CurrentStatus; }

    public delegate void OnCreateLobbyCallback(CreateLobbyCallbackInfo data);
    public delegate void OnJoinLobbyCallback(JoinLobbyCallbackInfo data);
    public delegate void OnLeaveLobbyCallback(LeaveLobbyCallbackInfo data);
    public delegate void OnUpdateLobbyCallback(UpdateLobbyCallbackInfo data);
    public delegate void OnKickMemberCallback(KickMemberCallbackInfo data);
    public delegate void OnPromoteMemberCallback(PromoteMemberCallbackInfo data);
    public delegate void LobbySearchOnFindCallback(LobbySearchFindCallbackInfo data);
    public delegate void OnLobbyUpdateReceivedCallback(LobbyUpdateReceivedCallbackInfo data);
    public delegate void OnLobbyMemberUpdateReceivedCallback(LobbyMemberUpdateReceivedCallbackInfo data);
    public delegate void OnLobbyMemberStatusReceivedCallback(LobbyMemberStatusReceivedCallbackInfo data);

    public sealed class LobbyInterface
    {
        readonly Platform.PlatformInterface mPlatform;
        static OnlineService S => OnlineService.Instance;
        internal readonly Notifier<LobbyUpdateReceivedCallbackInfo> UpdateReceived = new();
        internal readonly Notifier<LobbyMemberUpdateReceivedCallbackInfo> MemberUpdateReceived = new();
        internal readonly Notifier<LobbyMemberStatusReceivedCallbackInfo> StatusReceived = new();

        internal LobbyInterface(Platform.PlatformInterface platform) { mPlatform = platform; }

        // The change is made under the service lock at once; the callback follows on Tick.
        void Run<T>(T info, ProductUserId localUserId, Func<string, Result> change, Action<T> callback) where T : LobbyCallbackInfo
        {
            string user = OnlineService.Id(localUserId);
            lock (S.Lock) { info.ResultCode = user == null ? Result.InvalidParameters : change(user); }
            mPlatform.Post(() => callback?.Invoke(info));
        }

        public void CreateLobby(CreateLobbyOptions options, object clientData, OnCreateLobbyCallback completionDelegate)
        {
            var info = new CreateLobbyCallbackInfo();
            Run(info, options.LocalUserId, user =>
            {
                // Only zero is refused here; the SDK also refuses more than 64 members. BucketId,
                // PresenceEnabled and AllowInvites are ignored.
                if (options.MaxLobbyMembers == 0) { return Result.InvalidParameters; }
                var lobby = new LobbyState { Id = info.LobbyId = EosId.NewId(), Owner = user, Max = options.MaxLobbyMembers, Permission = options.PermissionLevel };
                lobby.Members.Add(user);
                S.Lobbies.Add(lobby);
                return Result.Success;
            }, i => completionDelegate?.Invoke(i));
        }

        // Refused when the lobby is full or invite-only.
        public void JoinLobby(JoinLobbyOptions options, object clientData, OnJoinLobbyCallback completionDelegate)
        {
            // PresenceEnabled is ignored here.
            string id = options.LobbyDetailsHandle?.Snapshot.Id;
            Run(new JoinLobbyCallbackInfo { LobbyId = id }, options.LocalUserId, user =>
            {
                LobbyState lobby = S.Lobby(id, null);
                // With no invites here, an invite-only lobby refuses everyone not already in it,
                // while the SDK lets an invited user join.
                Result r = lobby == null ? Result.NotFound : lobby.Members.Contains(user) ? Result.Success
                    : lobby.Members.Count >= lobby.Max ? Result.LobbyTooManyPlayers
                    : lobby.Permission == LobbyPermissionLevel.Inviteonly ? Result.LobbyNotAllowed : Result.Success;
                if (r == Result.Success && !lobby.Members.Contains(user))
                {
                    S.Status(lobby, user, LobbyMemberStatus.Joined, lobby.Members);
                    lobby.Members.Add(user);
                }
                return r;
            }, i => completionDelegate?.Invoke(i));
        }

        // Leave, kick and promote act on a lobby that the user, and the target if any, are in.
        void Change<T>(LobbyMemberOptions options, T info, ProductUserId target, Func<LobbyState, string, string, Result> change, Action<T> callback) where T : LobbyCallbackInfo
        {
            info.LobbyId = options.LobbyId;
            string other = OnlineService.Id(target);
            Run(info, options.LocalUserId, user =>
            {
                LobbyState lobby = S.Lobby(options.LobbyId, user);
                return target != null && other == null ? Result.InvalidParameters
                    : lobby == null || (other != null && !lobby.Members.Contains(other)) ? Result.NotFound
                    : target != null && lobby.Owner != user ? Result.LobbyNotOwner : change(lobby, user, other);
            }, callback);
        }

        public void LeaveLobby(LeaveLobbyOptions options, object clientData, OnLeaveLobbyCallback completionDelegate)
        {
            Change(options, new LeaveLobbyCallbackInfo(), null, (lobby, user, other) =>
            {
                S.RemoveMember(lobby, user, LobbyMemberStatus.Left);
                return Result.Success;
            }, i => completionDelegate?.Invoke(i));
        }

        public void KickMember(KickMemberOptions options, object clientData, OnKickMemberCallback completionDelegate)
        {
            Change(options, new KickMemberCallbackInfo(), options.TargetUserId ?? new ProductUserId(), (lobby, user, other) =>
            {
                if (other == user) { return Result.InvalidParameters; }
                S.RemoveMember(lobby, other, LobbyMemberStatus.Kicked);
                return Result.Success;
            }, i => completionDelegate?.Invoke(i));
        }

        public void PromoteMember(PromoteMemberOptions options, object clientData, OnPromoteMemberCallback completionDelegate)
        {
            Change(options, new PromoteMemberCallbackInfo(), options.TargetUserId ?? new ProductUserId(), (lobby, user, other) =>
            {
                if (other != user) { S.SetOwner(lobby, other, user); }
                return Result.Success;
            }, i => completionDelegate?.Invoke(i));
        }

        // Only for a lobby that the local user is in.
        public Result CopyLobbyDetailsHandle(CopyLobbyDetailsHandleOptions options, out LobbyDetails outLobbyDetailsHandle)
        {
            lock (S.Lock) { outLobbyDetailsHandle = LobbyDetails.Of(S.Lobby(options.LobbyId, OnlineService.Id(options.LocalUserId) ?? "")); }
            return outLobbyDetailsHandle == null ? Result.NotFound : Result.Success;
        }

        public Result UpdateLobbyModification(UpdateLobbyModificationOptions options, out LobbyModification outLobbyModificationHandle)
        {
            string user = OnlineService.Id(options.LocalUserId) ?? "";
            lock (S.Lock) { outLobbyModificationHandle = S.Lobby(options.LobbyId, user) == null ? null : new LobbyModification(options.LobbyId, user); }
            return outLobbyModificationHandle == null ? Result.NotFound : Result.Success;
        }

        // Lobby attributes, size and permission change only for the owner; member attributes are the member's own.
        public void UpdateLobby(UpdateLobbyOptions options, object clientData, OnUpdateLobbyCallback completionDelegate)
        {
            LobbyModification m = options.LobbyModificationHandle;
            Run(new UpdateLobbyCallbackInfo { LobbyId = m?.LobbyId }, ProductUserId.Of(m?.User), user =>
            {
                LobbyState lobby = S.Lobby(m.LobbyId, user);
                bool lobbyLevel = m.LobbyOps.Count > 0 || m.Max.HasValue || m.Permission.HasValue;
                if (lobby == null || (lobbyLevel && lobby.Owner != user)) { return lobby == null ? Result.NotFound : Result.LobbyNotOwner; }
                if (m.Max < lobby.Members.Count) { return Result.InvalidParameters; }
                // Attribute count and key length are not limited here, unlike the SDK.
                m.LobbyOps.ForEach(op => op(lobby.Attributes));
                lobby.Max = m.Max ?? lobby.Max;
                lobby.Permission = m.Permission ?? lobby.Permission;
                m.MemberOps.ForEach(op => op(OnlineService.Of(lobby.MemberAttributes, user)));
                var others = lobby.Members.Where(x => x != user);
                if (lobbyLevel) { S.Notify(others, l => l.UpdateReceived, () => new LobbyUpdateReceivedCallbackInfo { LobbyId = lobby.Id }); }
                if (m.MemberOps.Count > 0)
                {
                    S.Notify(others, l => l.MemberUpdateReceived, () => new LobbyMemberUpdateReceivedCallbackInfo { LobbyId = lobby.Id, TargetUserId = ProductUserId.Of(user) });
                }
                return Result.Success;
            }, i => completionDelegate?.Invoke(i));
        }

        public Result CreateLobbySearch(CreateLobbySearchOptions options, out LobbySearch outLobbySearchHandle)
        {
            // Only zero is refused here; the SDK also caps MaxResults.
            outLobbySearchHandle = options.MaxResults == 0 ? null : new LobbySearch(mPlatform, options.MaxResults);
            return outLobbySearchHandle == null ? Result.InvalidParameters : Result.Success;
        }

        public ulong AddNotifyLobbyUpdateReceived(AddNotifyLobbyUpdateReceivedOptions options, object clientData, OnLobbyUpdateReceivedCallback notificationFn)
            => UpdateReceived.Add(notificationFn == null ? null : notificationFn.Invoke);

        public ulong AddNotifyLobbyMemberUpdateReceived(AddNotifyLobbyMemberUpdateReceivedOptions options, object clientData, OnLobbyMemberUpdateReceivedCallback notificationFn)
            => MemberUpdateReceived.Add(notificationFn == null ? null : notificationFn.Invoke);

        public ulong AddNotifyLobbyMemberStatusReceived(AddNotifyLobbyMemberStatusReceivedOptions options, object clientData, OnLobbyMemberStatusReceivedCallback notificationFn)
            => StatusReceived.Add(notificationFn == null ? null : notificationFn.Invoke);

        public void RemoveNotifyLobbyUpdateReceived(ulong inId) { UpdateReceived.Remove(inId); }
        public void RemoveNotifyLobbyMemberUpdateReceived(ulong inId) { MemberUpdateReceived.Remove(inId); }
        public void RemoveNotifyLobbyMemberStatusReceived(ulong inId) { StatusReceived.Remove(inId); }
    }

    public class LobbyDetailsCopyInfoOptions { }
    public class LobbyDetailsGetLobbyOwnerOptions { }
    public class LobbyDetailsGetAttributeCountOptions { }
    public class LobbyDetailsGetMemberCountOptions { }
    public class LobbyDetailsCopyAttributeByIndexOptions { public uint AttrIndex; }
    public class LobbyDetailsCopyAttributeByKeyOptions { public string AttrKey; }
    public class LobbyDetailsGetMemberByIndexOptions { public uint MemberIndex; }
    public class LobbyDetailsCopyMemberAttributeByKeyOptions : LobbyDetailsCopyAttributeByKeyOptions { public ProductUserId TargetUserId; }
    public class LobbyDetailsCopyMemberAttributeByIndexOptions : LobbyDetailsCopyAttributeByIndexOptions { public ProductUserId TargetUserId; }
    public class LobbyDetailsInfo { public string LobbyId; public ProductUserId LobbyOwnerUserId; public uint AvailableSlots, MaxMembers; }

    // A snapshot of a lobby, taken when the handle was made.
    public sealed class LobbyDetails
    {
        internal readonly LobbyState Snapshot;

        LobbyDetails(LobbyState snapshot) { Snapshot = snapshot; }

        internal static LobbyDetails Of(LobbyState lobby) => lobby == null ? null : new LobbyDetails(lobby.Clone());

        static Result Copy(List<Attribute> list, uint index, string key, out Attribute outAttribute)
        {
            outAttribute = (key == null ? OnlineService.At(list, index) : OnlineService.Find(list, key))?.Copy();
            return outAttribute == null ? Result.NotFound : Result.Success;
        }

        List<Attribute> Of(ProductUserId user) => Snapshot.MemberAttributes.GetValueOrDefault(OnlineService.Id(user) ?? "");

        public Result CopyInfo(LobbyDetailsCopyInfoOptions options, out LobbyDetailsInfo outLobbyDetailsInfo)
        {
            LobbyState l = Snapshot;
            outLobbyDetailsInfo = new LobbyDetailsInfo { LobbyId = l.Id, LobbyOwnerUserId = ProductUserId.Of(l.Owner), AvailableSlots = l.Max - (uint)l.Members.Count, MaxMembers = l.Max };
            return Result.Success;
        }

        public ProductUserId GetLobbyOwner(LobbyDetailsGetLobbyOwnerOptions options) => ProductUserId.Of(Snapshot.Owner);
        public uint GetAttributeCount(LobbyDetailsGetAttributeCountOptions options) => (uint)Snapshot.Attributes.Count;
        public uint GetMemberCount(LobbyDetailsGetMemberCountOptions options) => (uint)Snapshot.Members.Count;

        public ProductUserId GetMemberByIndex(LobbyDetailsGetMemberByIndexOptions options)
            => ProductUserId.Of(OnlineService.At(Snapshot.Members, options.MemberIndex));

        public Result CopyAttributeByIndex(LobbyDetailsCopyAttributeByIndexOptions options, out Attribute outAttribute)
            => Copy(Snapshot.Attributes, options.AttrIndex, null, out outAttribute);

        public Result CopyAttributeByKey(LobbyDetailsCopyAttributeByKeyOptions options, out Attribute outAttribute)
            => Copy(Snapshot.Attributes, 0, options.AttrKey ?? "", out outAttribute);

        public Result CopyMemberAttributeByIndex(LobbyDetailsCopyMemberAttributeByIndexOptions options, out Attribute outAttribute)
            => Copy(Of(options.TargetUserId), options.AttrIndex, null, out outAttribute);

        public Result CopyMemberAttributeByKey(LobbyDetailsCopyMemberAttributeByKeyOptions options, out Attribute outAttribute)
            => Copy(Of(options.TargetUserId), 0, options.AttrKey ?? "", out outAttribute);

        /// <summary>
        /// Does nothing here, and the handle stays usable; in the SDK, Release frees the handle and
        /// it must not be used afterwards.
        /// </summary>
        public void Release() { }
    }

    public class LobbyModificationAddAttributeOptions { public AttributeData Attribute; public LobbyAttributeVisibility Visibility; }
    public class LobbyModificationAddMemberAttributeOptions : LobbyModificationAddAttributeOptions { }
    public class LobbyModificationSetMemberAttributeOptions { }
    public class LobbyModificationRemoveAttributeOptions { public string Key; }
    public class LobbyModificationRemoveMemberAttributeOptions : LobbyModificationRemoveAttributeOptions { }
    public class LobbyModificationSetMaxMembersOptions { public uint MaxMembers; }
    public class LobbyModificationSetPermissionLevelOptions { public LobbyPermissionLevel PermissionLevel; }

    // Changes collected for one UpdateLobby, applied in the order they were added.
    public sealed class LobbyModification
    {
        internal readonly string LobbyId, User;
        internal readonly List<Action<List<Attribute>>> LobbyOps = new(), MemberOps = new();
        internal uint? Max;
        internal LobbyPermissionLevel? Permission;

        internal LobbyModification(string lobbyId, string user) { LobbyId = lobbyId; User = user; }

        static Result Add(List<Action<List<Attribute>>> ops, bool valid, Action<List<Attribute>> op)
        {
            if (valid) { ops.Add(op); }
            return OnlineService.Check(valid);
        }

        static Result Add(List<Action<List<Attribute>>> ops, LobbyModificationAddAttributeOptions options)
        {
            Attribute a = Attribute.Of(options.Attribute, options.Visibility);
            return Add(ops, a != null, list => OnlineService.Set(list, a));
        }

        public Result AddAttribute(LobbyModificationAddAttributeOptions options) => Add(LobbyOps, options);
        public Result AddMemberAttribute(LobbyModificationAddMemberAttributeOptions options) => Add(MemberOps, options);

        public Result RemoveAttribute(LobbyModificationRemoveAttributeOptions options)
            => Add(LobbyOps, !string.IsNullOrEmpty(options.Key), list => OnlineService.Remove(list, options.Key));

        public Result RemoveMemberAttribute(LobbyModificationRemoveMemberAttributeOptions options)
            => Add(MemberOps, !string.IsNullOrEmpty(options.Key), list => OnlineService.Remove(list, options.Key));

        public Result SetMaxMembers(LobbyModificationSetMaxMembersOptions options)
        {
            Max = options.MaxMembers > 0 ? options.MaxMembers : Max;
            return OnlineService.Check(options.MaxMembers > 0);
        }

        public Result SetPermissionLevel(LobbyModificationSetPermissionLevelOptions options)
        {
            Permission = options.PermissionLevel;
            return Result.Success;
        }

        /// <summary>
        /// Does nothing here; the SDK frees the handle.
        /// </summary>
        public void Release() { }
    }

    public class LobbySearchSetParameterOptions { public AttributeData Parameter; public ComparisonOp ComparisonOp; }
    public class LobbySearchSetLobbyIdOptions { public string LobbyId; }
    public class LobbySearchSetMaxResultsOptions { public uint MaxResults; }
    public class LobbySearchFindOptions { public ProductUserId LocalUserId; }
    public class LobbySearchGetSearchResultCountOptions { }
    public class LobbySearchCopySearchResultByIndexOptions { public uint LobbyIndex; }

    public sealed class LobbySearch
    {
        readonly Platform.PlatformInterface mPlatform;
        readonly List<(Attribute, ComparisonOp)> mParameters = new();
        List<LobbyDetails> mResults = new();
        uint mMaxResults;
        string mLobbyId;

        public LobbySearch() { }
        internal LobbySearch(Platform.PlatformInterface platform, uint maxResults) { mPlatform = platform; mMaxResults = maxResults; }

        public Result SetParameter(LobbySearchSetParameterOptions options)
        {
            Attribute p = Attribute.Of(options.Parameter, LobbyAttributeVisibility.Public);
            if (p != null) { mParameters.Add((p, options.ComparisonOp)); }
            return OnlineService.Check(p != null);
        }

        public Result SetLobbyId(LobbySearchSetLobbyIdOptions options)
        {
            mLobbyId = string.IsNullOrEmpty(options.LobbyId) ? mLobbyId : options.LobbyId;
            return OnlineService.Check(!string.IsNullOrEmpty(options.LobbyId));
        }

        public Result SetMaxResults(LobbySearchSetMaxResultsOptions options)
        {
            mMaxResults = options.MaxResults > 0 ? options.MaxResults : mMaxResults;
            return OnlineService.Check(options.MaxResults > 0);
        }

        // The service is searched at once; the results are handed over, with the callback, on Tick.
        public void Find(LobbySearchFindOptions options, object clientData, LobbySearchOnFindCallback completionDelegate)
        {
            var info = new LobbySearchFindCallbackInfo { ResultCode = Result.InvalidParameters };
            List<LobbyDetails> results = new();
            if (OnlineService.Id(options.LocalUserId) != null)
            {
                lock (OnlineService.Instance.Lock) { results = OnlineService.Instance.Search(mLobbyId, mParameters, mMaxResults, out info.ResultCode); }
            }
            mPlatform?.Post(() =>
            {
                mResults = results;
                completionDelegate?.Invoke(info);
            });
        }

        public uint GetSearchResultCount(LobbySearchGetSearchResultCountOptions options) => (uint)mResults.Count;

        public Result CopySearchResultByIndex(LobbySearchCopySearchResultByIndexOptions options, out LobbyDetails outLobbyDetailsHandle)
        {
            outLobbyDetailsHandle = OnlineService.At(mResults, options.LobbyIndex);
            return outLobbyDetailsHandle == null ? Result.NotFound : Result.Success;
        }

        /// <summary>
        /// Does nothing here; the SDK frees the handle.
        /// </summary>
        public void Release() { }
    }
}
