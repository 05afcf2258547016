/*
 * Wraps the Epic Online Services lobby interface in synchronous helpers that convert player IDs
 * and read, change, search and release lobby handles for the matchmaking tasks. The constructor
 * subscribes to the authentication service, and once authentication finishes the local account and
 * product user IDs are stored. Until that happens, LocalUserId stays null, so every method that
 * needs a local user fails early. Getters that take a lobby ID copy a fresh details handle, read
 * from it and release it before returning. Getters that take a handle leave its release to the
 * caller. Setters build a modification, queue UpdateLobby, and release the modification on every
 * path.
 */
using Carbon.Network;

using Systems.Online.Epic.Authentication;

using Clobby = Epic.OnlineServices.Lobby;

namespace Systems.Online.Epic.MatchMaking
{
    internal class EpicOnlineMatchMakingHelper
    {
        /// <summary>
        /// Supplies the platform from which the constructor takes the lobby interface.
        /// </summary>
        public EpicRunner Runner = null;

        public global::Epic.OnlineServices.EpicAccountId AccountId { get; private set; }
        /// <summary>
        /// Stays null until InitializeAuthentication runs, and the lobby getters and setters check
        /// it first.
        /// </summary>
        public global::Epic.OnlineServices.ProductUserId LocalUserId { get; private set; }

        /// <summary>
        /// Fetched once in the constructor and used by every lobby call below except SearchLobby,
        /// which works through the search handle.
        /// </summary>
        public global::Epic.OnlineServices.Lobby.LobbyInterface LobbyInterfaceHandle { get; private set; }

        /// <summary>
        /// The helper can be built before authentication ends; the IDs arrive later through the
        /// subscribed handler.
        /// </summary>
        public EpicOnlineMatchMakingHelper(EpicRunner runner, AuthenticationService authenticationService)
        {
            Runner = runner;

            authenticationService.mOnAuthenticationTaskFinish += InitializeAuthentication;
            LobbyInterfaceHandle = Runner.Platform.GetLobbyInterface();
        }

        /// <summary>
        /// Runs when the authentication task finishes, copying both IDs and then unsubscribing
        /// itself, so later completions do not overwrite them.
        /// </summary>
        public void InitializeAuthentication(AuthenticationService authentication)
        {
            AccountId = authentication.accountId;
            LocalUserId = authentication.productUserId;

            authentication.mOnAuthenticationTaskFinish -= InitializeAuthentication;
        }

        #region Utilities

        /// <summary>
        /// Returns null for an invalid ID instead of calling ToString on it.
        /// </summary>
        public string GetStringFromProductUserId(global::Epic.OnlineServices.ProductUserId id)
        {
            if (!id.IsValid()) { return null; }

            string stringID = null;
            id.ToString(out stringID);
            return stringID;
        }

        /// <summary>
        /// Returns null for an invalid ID; otherwise returns the string produced by GetStringIDs.
        /// </summary>
        public string GetStringFromNetworkPlayerId(Carbon.Network.NetworkPlayerID id) 
        {
            if (!id.IsValid()) { return null; }

            string stringID = null;
            id.GetStringIDs(out stringID);
            return stringID;
        }

        /// <summary>
        /// Converts through the string form, so the NetworkPlayerID must hold the same text that
        /// ProductUserId.FromString accepts.
        /// </summary>
        public global::Epic.OnlineServices.ProductUserId GetProductUserIdFromNetworkPlayerID(Carbon.Network.NetworkPlayerID id)
        {
            if (!id.IsValid()) { return null; }

            string stringID = GetStringFromNetworkPlayerId(id);
            return global::Epic.OnlineServices.ProductUserId.FromString(stringID);
        }

        /// <summary>
        /// Null or empty input returns null without calling into the SDK.
        /// </summary>
        public global::Epic.OnlineServices.ProductUserId GetProductUserIdFromString(string id)
        {
            if(string.IsNullOrEmpty(id)) { return null; }

            return global::Epic.OnlineServices.ProductUserId.FromString(id);
        }

        /// <summary>
        /// An invalid product user ID maps to kInvalidID rather than to an ID built from a null
        /// string.
        /// </summary>
        public Carbon.Network.NetworkPlayerID GetNetworkPlayerIDFromProductUserId(global::Epic.OnlineServices.ProductUserId id)
        {
            if (!id.IsValid()) { return Carbon.Network.NetworkPlayerID.kInvalidID; }
            return new Carbon.Network.NetworkPlayerID(GetStringFromProductUserId(id));
        }
        
        /// <summary>
        /// Null or empty input maps to kInvalidID; any other text is wrapped without validation.
        /// </summary>
        public Carbon.Network.NetworkPlayerID GetNetworkPlayerIDFromString(string id)
        {
            if (string.IsNullOrEmpty(id)) { return Carbon.Network.NetworkPlayerID.kInvalidID; }
            return new Carbon.Network.NetworkPlayerID(id);
        }

        #endregion

        #region Getters

        /// <summary>
        /// On success the caller receives a live details handle that it must release; the helpers
        /// below release their own copies immediately after reading.
        /// </summary>
        public bool GetLobbyDetails(string lobbyId, out global::Epic.OnlineServices.Lobby.LobbyDetails lobbyDetails)
        {
            lobbyDetails = null;
            
            // Without an authenticated local user the copy is not attempted and the out value
            // stays null.
            if (LocalUserId == null) { return false; }

            Clobby.CopyLobbyDetailsHandleOptions copyLobbyOptions = new Clobby.CopyLobbyDetailsHandleOptions();

            copyLobbyOptions.LocalUserId = LocalUserId;
            copyLobbyOptions.LobbyId = lobbyId;

            if (LobbyInterfaceHandle.CopyLobbyDetailsHandle(copyLobbyOptions, out lobbyDetails) == global::Epic.OnlineServices.Result.Success) 
            { 
                return true; 
            }

            return false;
        }

        /// <summary>
        /// Copies the info while the handle is alive, then releases the handle before checking the
        /// result, so no handle leaks on either outcome.
        /// </summary>
        public bool GetLobbyDetailsInfo(string lobbyId, out Clobby.LobbyDetailsInfo lobbyDetailsInfo)
        {
            lobbyDetailsInfo = null;

            Clobby.LobbyDetails lobbyDetails = null;
            if (!GetLobbyDetails(lobbyId, out lobbyDetails)) { return false; }

            var result = lobbyDetails.CopyInfo(new Clobby.LobbyDetailsCopyInfoOptions(), out lobbyDetailsInfo);
            lobbyDetails.Release();

            if (result == global::Epic.OnlineServices.Result.Success) { return true; }

            return false;
        }

        /// <summary>
        /// On success the caller owns lobbyModification. The setters below release it on every path,
        /// after queuing UpdateLobby when they send one.
        /// </summary>
        public bool GetLobbyModification(string lobbyId, out Clobby.LobbyModification lobbyModification)
        {
            lobbyModification = null;

            // Like GetLobbyDetails, no local user means no modification handle and a false result.
            if (LocalUserId == null) { return false; }

            Clobby.UpdateLobbyModificationOptions options = new Clobby.UpdateLobbyModificationOptions();
            options.LobbyId = lobbyId;
            options.LocalUserId = LocalUserId;

            if (LobbyInterfaceHandle.UpdateLobbyModification(options, out lobbyModification) == global::Epic.OnlineServices.Result.Success) { return true; }

            return false;
        }

        /// <summary>
        /// Unlike the other getters, this needs no local user; the handle lasts until
        /// ReleaseLobbySearch.
        /// </summary>
        public bool GetLobbySearch(uint maxResults, out Clobby.LobbySearch lobbySearch) 
        {
            lobbySearch = null;

            var createSearchHandleOptions = new Clobby.CreateLobbySearchOptions();
            createSearchHandleOptions.MaxResults = maxResults;

            if(LobbyInterfaceHandle.CreateLobbySearch(createSearchHandleOptions, out lobbySearch) == global::Epic.OnlineServices.Result.Success) { return true; }

            return false;
        }

        /// <summary>
        /// Returns the attribute's UTF-8 value, or null when the details cannot be copied or the
        /// key is not found for that member.
        /// </summary>
        public string GetLobbyMemberAttributeByKey(global::Epic.OnlineServices.ProductUserId targetUserId, string lobbyId, string strKey)
        {
            Clobby.LobbyDetails lobbyDetails = null;
            if (!GetLobbyDetails(lobbyId, out lobbyDetails)) { return null; }

            Clobby.LobbyDetailsCopyMemberAttributeByKeyOptions options = new Clobby.LobbyDetailsCopyMemberAttributeByKeyOptions();
            options.AttrKey = strKey;
            options.TargetUserId = targetUserId;

            Clobby.Attribute attribute = null;
            string value = null;

            // The value is read before the release below, because the attribute is copied from
            // this handle.
            var result = lobbyDetails.CopyMemberAttributeByKey(options, out attribute);
            
            if (result == global::Epic.OnlineServices.Result.Success)
            {
                value = attribute.Data.Value.AsUtf8;
            }

            lobbyDetails.Release();

            return value;
        }

        /// <summary>
        /// Releases the handle whether or not the copy succeeded; on failure the attribute out
        /// value is whatever the SDK wrote.
        /// </summary>
        public bool GetLobbyMemberAttributeByIndex(global::Epic.OnlineServices.ProductUserId targetUserId, string lobbyId, uint attrIndex, out Clobby.Attribute attribute)
        {
            Clobby.LobbyDetails lobbyDetails = null;

            if (!GetLobbyDetails(lobbyId, out lobbyDetails)) 
            {
                attribute = null;
                return false; 
            }

            Clobby.LobbyDetailsCopyMemberAttributeByIndexOptions options = new Clobby.LobbyDetailsCopyMemberAttributeByIndexOptions();
            options.AttrIndex = attrIndex;
            options.TargetUserId = targetUserId;

            var result = lobbyDetails.CopyMemberAttributeByIndex(options, out attribute);

            lobbyDetails.Release();

            if (result == global::Epic.OnlineServices.Result.Success) { return true; }

            return false;
        }

        /// <summary>
        /// Reads from a caller-owned handle and does not release it; false for a null handle or
        /// when the SDK reports no owner.
        /// </summary>
        public bool GetLobbyOwnerId(Clobby.LobbyDetails lobbyDetails, out global::Epic.OnlineServices.ProductUserId lobbyOwnerId)
        {
            lobbyOwnerId = null;

            if(lobbyDetails == null) { return false; }

            lobbyOwnerId = lobbyDetails.GetLobbyOwner(new Clobby.LobbyDetailsGetLobbyOwnerOptions());

            return lobbyOwnerId != null;
        }

        /// <summary>
        /// A null handle counts as zero attributes, so an index loop from 0 to count minus one runs
        /// no times.
        /// </summary>
        public uint GetLobbyAttributeCount(global::Epic.OnlineServices.Lobby.LobbyDetails lobbyDetails, string lobbyId)
        {
            if(lobbyDetails == null) { return 0; }

            var options = new Clobby.LobbyDetailsGetAttributeCountOptions();

            return lobbyDetails.GetAttributeCount(options);
        }

        /// <summary>
        /// Uses the caller's handle without releasing it, which suits looping over indices below
        /// GetLobbyAttributeCount on one handle.
        /// </summary>
        public bool GetLobbyAttributeByIndex(global::Epic.OnlineServices.Lobby.LobbyDetails lobbyDetails, string lobbyId, uint attrIndex, out Clobby.Attribute attribute)
        {
            attribute = null;

            if (lobbyDetails == null) { return false; }


            var options = new Clobby.LobbyDetailsCopyAttributeByIndexOptions();
            options.AttrIndex = attrIndex;

            var result = lobbyDetails.CopyAttributeByIndex(options, out attribute);

            return result == global::Epic.OnlineServices.Result.Success;
        }

        /// <summary>
        /// Opens and releases its own details handle, so each call reflects the lobby's state as
        /// currently cached by the SDK.
        /// </summary>
        public string GetLobbyAttributeByKey(string lobbyId, string key)
        {
            Clobby.LobbyDetails lobbyDetails = null;
            if (!GetLobbyDetails(lobbyId, out lobbyDetails)) {  return null; }

            Clobby.Attribute attribute = null;
            string value = null;

            var options = new Clobby.LobbyDetailsCopyAttributeByKeyOptions();
            options.AttrKey = key;

            var result = lobbyDetails.CopyAttributeByKey(options, out attribute);
            
            if (result == global::Epic.OnlineServices.Result.Success)
            {
                value = attribute.Data.Value.AsUtf8;
            }

            lobbyDetails.Release();

            return value;
        }

        /// <summary>
        /// The handle-based overload leaves ownership with the caller and does not release it.
        /// </summary>
        public string GetLobbyAttributeByKey(global::Epic.OnlineServices.Lobby.LobbyDetails lobbyDetails, string key)
        {
            Clobby.Attribute attribute = null;
            string value = null;

            var options = new Clobby.LobbyDetailsCopyAttributeByKeyOptions();
            options.AttrKey = key;

            var result = lobbyDetails.CopyAttributeByKey(options, out attribute);

            if (result == global::Epic.OnlineServices.Result.Success)
            {
                value = attribute.Data.Value.AsUtf8;
            }

            return value;
        }

        /// <summary>
        /// Returns 0 both for an empty lobby and when the details cannot be copied, so the two
        /// cases cannot be told apart here.
        /// </summary>
        public uint GetMemberCount(string lobbyId)
        {
            Clobby.LobbyDetails lobbyDetails = null;
            if (!GetLobbyDetails(lobbyId, out lobbyDetails)) { return 0; }

            var option = new Clobby.LobbyDetailsGetMemberCountOptions();
            uint value = lobbyDetails.GetMemberCount(option);

            lobbyDetails.Release();

            return value;
        }

        /// <summary>
        /// False when the details are unavailable or the SDK returns no member at that index.
        /// </summary>
        public bool GetMemberByIndex(string lobbyId, uint index, out global::Epic.OnlineServices.ProductUserId memberId) 
        {
            Clobby.LobbyDetails lobbyDetails = null;
            if (!GetLobbyDetails(lobbyId, out lobbyDetails)) {  memberId = null; return false; }

            var options = new Clobby.LobbyDetailsGetMemberByIndexOptions();
            options.MemberIndex = index;

            memberId = lobbyDetails.GetMemberByIndex(options);

            lobbyDetails.Release();

            if (memberId != null) { return true; }

            return false;
        }

        #endregion

        #region Setters

        /// <summary>
        /// The modification is obtained before the comparison, so the early return must release it.
        /// </summary>
        public void SetLobbyAttribute(string lobbyId, string dataKey, string dataValue)
        {
            Clobby.LobbyModification lobbyModification = null;
            if (!GetLobbyModification(lobbyId, out lobbyModification)) { return; }

            // Skips the round trip when the value is unchanged; for example, if the current value
            // of key "mode" is "ffa" and dataValue is "ffa", nothing is sent.
            if(GetLobbyAttributeByKey(lobbyId, dataKey) == dataValue) { lobbyModification.Release(); return; }

            var removeAttributeOptions = new Clobby.LobbyModificationRemoveAttributeOptions();
            removeAttributeOptions.Key = dataKey;

            // The old value is removed and the new one added within the same modification, so a
            // single UpdateLobby carries both.
            lobbyModification.RemoveAttribute(removeAttributeOptions);

            Clobby.AttributeDataValue attributeValue = new Clobby.AttributeDataValue();
            attributeValue.AsUtf8 = dataValue;

            Clobby.AttributeData data = new Clobby.AttributeData();
            data.Key = dataKey;
            data.Value = attributeValue;

            Clobby.LobbyModificationAddAttributeOptions attributeOptions = new Clobby.LobbyModificationAddAttributeOptions();
            attributeOptions.Attribute = data;
            // Public visibility exposes the attribute outside the lobby's members.
            attributeOptions.Visibility = global::Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public;

            if (lobbyModification.AddAttribute(attributeOptions) == global::Epic.OnlineServices.Result.Success)
            {
                Clobby.UpdateLobbyOptions updateOptions = new Clobby.UpdateLobbyOptions();
                updateOptions.LobbyModificationHandle = lobbyModification;

                // Only queued when the add succeeded; the string is client data passed back in the
                // callback.
                LobbyInterfaceHandle.UpdateLobby(updateOptions, "SetLobbyAttribute", OnUpdateLobby);
            }

            lobbyModification.Release();
        }

        /// <summary>
        /// The update result is not examined, so setters give their callers no signal of success or
        /// failure.
        /// </summary>
        private void OnUpdateLobby(Clobby.UpdateLobbyCallbackInfo callbackInfo)
        {
        }

        /// <summary>
        /// Unlike SetLobbyAttribute, this always sends an update, even when the member value is
        /// unchanged.
        /// </summary>
        public void SetLobbyMemberAttribute(string lobbyId, string dataKey, string dataValue)
        {
            Clobby.LobbyModification lobbyModification = null;
            if (!GetLobbyModification(lobbyId, out lobbyModification)) { return; }

            var removeAttributeOptions = new Clobby.LobbyModificationRemoveMemberAttributeOptions();
            removeAttributeOptions.Key = dataKey;

            // Member attributes belong to the local user named in the modification, so only that
            // user's value is replaced.
            lobbyModification.RemoveMemberAttribute(removeAttributeOptions);

            Clobby.AttributeDataValue attributeValue = new Clobby.AttributeDataValue();
            attributeValue.AsUtf8 = dataValue;

            Clobby.AttributeData data = new Clobby.AttributeData();
            data.Key = dataKey;
            data.Value = attributeValue;

            Clobby.LobbyModificationAddMemberAttributeOptions attributeOptions = new Clobby.LobbyModificationAddMemberAttributeOptions();
            attributeOptions.Attribute = data;
            attributeOptions.Visibility = global::Epic.OnlineServices.Lobby.LobbyAttributeVisibility.Public;

            if (lobbyModification.AddMemberAttribute(attributeOptions) == global::Epic.OnlineServices.Result.Success)
            {
                Clobby.UpdateLobbyOptions updateOptions = new Clobby.UpdateLobbyOptions();
                updateOptions.LobbyModificationHandle = lobbyModification;

                LobbyInterfaceHandle.UpdateLobby(updateOptions, "SetLobbyMemberAttribute", OnUpdateLobby);
            }

            lobbyModification.Release();
        }

        /// <summary>
        /// Follows the same pattern: update only if the SDK accepts the new limit, then release in
        /// all cases.
        /// </summary>
        public void SetLobbyMaxMembers(string lobbyId, uint maxMembers)
        {
            Clobby.LobbyModification lobbyModification = null;
            if (!GetLobbyModification(lobbyId, out lobbyModification)) { return; }

            var options = new Clobby.LobbyModificationSetMaxMembersOptions();
            options.MaxMembers = maxMembers;

            if (lobbyModification.SetMaxMembers(options) == global::Epic.OnlineServices.Result.Success)
            {
                Clobby.UpdateLobbyOptions updateOptions = new Clobby.UpdateLobbyOptions();
                updateOptions.LobbyModificationHandle = lobbyModification;

                LobbyInterfaceHandle.UpdateLobby(updateOptions, "SetLobbyMaxMembers", OnUpdateLobby);
            }

            lobbyModification.Release();
        }

        /// <summary>
        /// Changes who may find or join the lobby, sent through one UpdateLobby call.
        /// </summary>
        public void SetLobbyPermissionLevel(string lobbyId, Clobby.LobbyPermissionLevel permissionLevel)
        {
            Clobby.LobbyModification lobbyModification = null;
            if (!GetLobbyModification(lobbyId, out lobbyModification)) { return; }

            var options = new Clobby.LobbyModificationSetPermissionLevelOptions();
            options.PermissionLevel = permissionLevel;

            if (lobbyModification.SetPermissionLevel(options) == global::Epic.OnlineServices.Result.Success)
            {
                Clobby.UpdateLobbyOptions updateOptions = new Clobby.UpdateLobbyOptions();
                updateOptions.LobbyModificationHandle = lobbyModification;

                LobbyInterfaceHandle.UpdateLobby(updateOptions, "SetLobbyPermissionLevel", OnUpdateLobby);
            }

            lobbyModification.Release();
        }

        /// <summary>
        /// A null search is ignored, and the SDK result of SetMaxResults is discarded.
        /// </summary>
        public void SetSearchMaxResults(Clobby.LobbySearch lobbySearch, uint maxResults)
        {
            if(lobbySearch == null) { return; }

            Clobby.LobbySearchSetMaxResultsOptions options = new Clobby.LobbySearchSetMaxResultsOptions();
            
            options.MaxResults = maxResults;

            lobbySearch.SetMaxResults(options);
        }

        /// <summary>
        /// Adds a string comparison filter on a lobby attribute; it takes effect at the next Find.
        /// </summary>
        public void SetSearchStrParameter(Clobby.LobbySearch lobbySearch, string dataKey, string dataValue, global::Epic.OnlineServices.ComparisonOp comparison)
        {
            if (lobbySearch == null) { return; }

            Clobby.AttributeDataValue attributeValue = new Clobby.AttributeDataValue();
            attributeValue.AsUtf8 = dataValue;

            Clobby.AttributeData data = new Clobby.AttributeData();
            data.Key = dataKey;
            data.Value = attributeValue;

            Clobby.LobbySearchSetParameterOptions options = new Clobby.LobbySearchSetParameterOptions();
            options.Parameter = data;
            options.ComparisonOp = comparison;

            lobbySearch.SetParameter(options);
        }

        public void SetSearchIntParameter(Clobby.LobbySearch lobbySearch, string dataKey, int dataValue, global::Epic.OnlineServices.ComparisonOp comparison)
        {
            if (lobbySearch == null) { return; }

            Clobby.AttributeDataValue attributeValue = new Clobby.AttributeDataValue();
            // The int is widened to the 64-bit integer slot the SDK uses for attribute numbers.
            attributeValue.AsInt64 = dataValue;

            Clobby.AttributeData data = new Clobby.AttributeData();
            data.Key = dataKey;
            data.Value = attributeValue;

            Clobby.LobbySearchSetParameterOptions options = new Clobby.LobbySearchSetParameterOptions();
            options.Parameter = data;
            options.ComparisonOp = comparison;

            lobbySearch.SetParameter(options);
        }

        /// <summary>
        /// Narrows the search to one lobby ID instead of attribute filters.
        /// </summary>
        public void SetSearchLobbyId(Clobby.LobbySearch lobbySearch, string lobbyId)
        {
            if (lobbySearch == null) { return; }

            Clobby.LobbySearchSetLobbyIdOptions options = new Clobby.LobbySearchSetLobbyIdOptions();
            options.LobbyId = lobbyId;
            
            lobbySearch.SetLobbyId(options);
        }

        #endregion

        #region AdvancedGetters

        /// <summary>
        /// Starts an asynchronous search with no client data; the results are readable only after
        /// completionDelegate runs. LocalUserId is used as it stands, so it may still be null if
        /// this runs before authentication finishes.
        /// </summary>
        public void SearchLobby(Clobby.LobbySearch lobbySearch, Clobby.LobbySearchOnFindCallback completionDelegate)
        {
            var findOptions = new Clobby.LobbySearchFindOptions();
            findOptions.LocalUserId = LocalUserId;

            lobbySearch.Find(findOptions, null, completionDelegate);
        }

        /// <summary>
        /// Meaningful only after the Find started by SearchLobby has completed.
        /// </summary>
        public uint GetSearchResultsCount(Clobby.LobbySearch lobbySearch)
        {
            var options = new Clobby.LobbySearchGetSearchResultCountOptions();

            return lobbySearch.GetSearchResultCount(options);
        }

        /// <summary>
        /// When CopyInfo fails after a successful copy, lobbyDetails is still set, so the caller
        /// must release it even on a false return.
        /// </summary>
        public bool GetSearchLobbyIdByIndex(Clobby.LobbySearch lobbySearch, uint lobbyIndex, out Clobby.LobbyDetails lobbyDetails, out Clobby.LobbyDetailsInfo lobbyDetailsInfo)
        {
            var options = new Clobby.LobbySearchCopySearchResultByIndexOptions();
            options.LobbyIndex = lobbyIndex;

            lobbyDetails = null;
            lobbyDetailsInfo = null;

            var result = lobbySearch.CopySearchResultByIndex(options, out lobbyDetails);

            if (result == global::Epic.OnlineServices.Result.Success)
            {
                result = lobbyDetails.CopyInfo(new Clobby.LobbyDetailsCopyInfoOptions(), out lobbyDetailsInfo);
            }

            return result == global::Epic.OnlineServices.Result.Success;
        }

        #endregion

        #region Releases

        /// <summary>
        /// Null is ignored. Setting the parameter to null clears only this method's copy, so
        /// callers must drop their own reference.
        /// </summary>
        public void ReleaseLobbyDetails(Clobby.LobbyDetails lobbyDetails)
        {
            if (lobbyDetails != null)
            {
                lobbyDetails.Release();
                lobbyDetails = null;
            }
        }

        /// <summary>
        /// Same behaviour as ReleaseLobbyDetails, for modification handles.
        /// </summary>
        public void ReleaseLobbyModification(Clobby.LobbyModification lobbyModification)
        {
            if (lobbyModification != null)
            {
                lobbyModification.Release();
                lobbyModification = null;
            }
        }

        /// <summary>
        /// Same behaviour as ReleaseLobbyDetails, for search handles.
        /// </summary>
        public void ReleaseLobbySearch(Clobby.LobbySearch lobbySearch)
        {
            if(lobbySearch != null)
            {
                lobbySearch.Release();
                lobbySearch = null;
            }
        }

        #endregion
    }
}
