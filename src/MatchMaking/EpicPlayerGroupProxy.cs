/*
 * Keeps a player group on top of an Epic lobby: it tracks the member roster and the host, and
 * exchanges group messages with lobby members through the Epic transport layer. An outgoing
 * message is wrapped with its target, serialized into a fixed buffer, LZ4-compressed, and sent
 * either to one member or to each remote lobby member in turn. Incoming lobby data is decompressed
 * and filtered by target. Once Join or Create has been called, join and kick presence messages
 * update the roster, and any other message is raised through OnPlayerMessage. Initialize must run
 * first, since it allocates the buffers and subscribes to the transport; Leave removes that
 * subscription.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using Carbon.Online;
using Systems.Online.Epic.Network;
using Epic.OnlineServices;
using LZ4;
using ProductUserId = Epic.OnlineServices.ProductUserId;

namespace Systems.Online.Epic.MatchMaking {
    internal class EpicPlayerGroupProxy : IPlayerGroupProxy {
        public delegate void LobbyJoinableChangedHandle(string lobbyId, bool lobbyJoinable);
        public delegate void LobbyMaxMemberCountChangedHandle(string lobbyId, int maxMemberCount);

        /// <summary>
        /// Every event starts with an empty handler, so the setters and methods below can invoke
        /// them without first checking for subscribers.
        /// </summary>
        public event LobbyJoinableChangedHandle OnLobbyJoinableChanged = (_, __) => { };
        public event LobbyMaxMemberCountChangedHandle OnLobbyMaxMemberChanged = (_, __) => { };
        public event PlayerGroupProxyGroupCreatedHandler OnGroupCreated = _ => {};
        public event PlayerGroupProxyPlayerJoinHandler OnPlayerJoin = _ => {};
        public event PlayerGroupProxyPlayerLeaveHandler OnPlayerLeave = _ => {};
        public event PlayerGroupProxyPlayerMessageHandler OnPlayerMessage = (_, __) => { };
        public event PlayerGroupProxyHostMigratedHandler OnHostMigrated = (_, __, ___) => { };

        /// <summary>
        /// Size of both uncompressed message buffers; it is also the output limit given to Decode,
        /// and only a positive decoded size is processed.
        /// </summary>
        private const int kMaxMessageSize = 32768;

        private BinaryStreamWriter mOutgoingDataCachedWriter;
        private BinaryStreamReader mIncomingDataCachedReader;
        
        /// <summary>
        /// Serialized, uncompressed message bytes; the outgoing writer writes straight into
        /// mOutgoingMessageBuffer, which InternalSend then compresses.
        /// </summary>
        private byte[] mOutgoingMessageBuffer;
        private byte[] mIncomingMessageBuffer;
        
        private byte[] mOutgoingEpicBuffer;
        private byte[] mIncomingEpicBuffer;
        
        protected NetworkPlayerID mHostPlayerID;
        protected NetworkPlayerID mLocalPlayerID;
        protected string LobbyId { get; private set; }

        /// <summary>
        /// Derived from the lobby id string through the matchmaking helper on every read, and
        /// stamped on each presence message.
        /// </summary>
        protected ulong GroupId => MatchMakingHelper.GetNetworkPlayerIDFromString(LobbyId).ID;

        protected ProductUserId HostID { get; private set; }
        protected string StrHostID => MatchMakingHelper.GetStringFromProductUserId(HostID);

        protected Collection<NetworkPlayerID> mMembers;
        protected int mMaxPlayers;
        protected bool mIsClosed;

        protected EpicNetworkService mNetworkService;
        /// <summary>
        /// Stays false until Join or Create, and while it is false every received message is
        /// dropped.
        /// </summary>
        protected bool mProcessMessage;

        private EpicOnlineMatchMakingHelper MatchMakingHelper;
        private EpicTransportLayer mEpicTransportLayer;

        protected List<NetworkPlayerID> JoinedPlayers;

        public bool IsClosed {
            get => mIsClosed;
            set {
                // Handlers receive joinability, which is the inverse of the value: setting true
                // reports (LobbyId, false). The event fires before the field changes.
                if (OnLobbyJoinableChanged != null) {
                    OnLobbyJoinableChanged.Invoke(LobbyId, !value);
                    mIsClosed = value;
                }
            }
        }

        public int MaxMemberCount {
            get => mMaxPlayers;
            set {
                // Handlers are told the new count before mMaxPlayers is stored.
                if (OnLobbyMaxMemberChanged != null) {
                    OnLobbyMaxMemberChanged.Invoke(LobbyId, value);
                    mMaxPlayers = value;
                }
            }
        }

        public Collection<NetworkPlayerID> MemberIDs => mMembers;

        /// <summary>
        /// Must be called before any other member; it returns true.
        /// </summary>
        public bool Initialize(string lobbyId, ProductUserId hostID, int maxMembers, INetworkService netService, EpicOnlineMatchMakingHelper matchmakingHelper) {
            JoinedPlayers = new List<NetworkPlayerID>();
            mOutgoingEpicBuffer = new byte[EpicMessageWrapper.kMaxEpicMessageSize];
            mIncomingEpicBuffer = new byte[EpicMessageWrapper.kMaxEpicMessageSize];
            mOutgoingMessageBuffer = new byte[kMaxMessageSize];
            mIncomingMessageBuffer = new byte[kMaxMessageSize];
            // The writer wraps mOutgoingMessageBuffer directly, so whatever message.Write produces
            // is already in the array that LZ4 reads from.
            mOutgoingDataCachedWriter = new BinaryStreamWriter(new MemoryStream(mOutgoingMessageBuffer, 0, kMaxMessageSize), false);
            // This stream is replaced on each receive, because ResetContents points the reader at
            // mIncomingMessageBuffer.
            mIncomingDataCachedReader = new BinaryStreamReader(new MemoryStream(kMaxMessageSize), false);

            MatchMakingHelper = matchmakingHelper;
            mNetworkService = netService as EpicNetworkService;

            LobbyId = lobbyId;
            HostID = hostID;
            mHostPlayerID = new NetworkPlayerID(StrHostID);
            mLocalPlayerID = NetworkPlayerIDManager.Instance.LocalPlayerID;

            mMembers = new Collection<NetworkPlayerID>(mMaxPlayers);
            mProcessMessage = false;
            // Assigned through the property, so OnLobbyMaxMemberChanged fires here with the
            // initial size.
            MaxMemberCount = maxMembers;
            mEpicTransportLayer = netService.TransportLayer as EpicTransportLayer;
            // Subscribed last, after all buffers exist, because every lobby packet from the
            // transport lands in OnEpicLobbyDataRecieved.
            mEpicTransportLayer.LobbyDataReceived += OnEpicLobbyDataRecieved;
            return true;
        }

        /// <summary>
        /// Adds a player once; a repeated id, for example one that arrives both in a roster and as
        /// the joining player, is ignored, and InternalPlayerJoin is not called again.
        /// </summary>
        private void HandlePlayerJoin(NetworkPlayerID player) {
            if (!mMembers.Contains(player)) {
                lock (mMembers) {
                    mMembers.Add(player);
                }

                InternalPlayerJoin(player);
            }
        }

        protected virtual void InternalPlayerJoin(NetworkPlayerID playerID) {
            JoinedPlayers.Add(playerID);
        }

        /// <summary>
        /// On the host, sends each non-host member an eJoined presence that names that member and
        /// carries a copy of the full roster. A client that receives its own id with a roster adds
        /// every listed member. OnPlayerJoin is then raised on any peer.
        /// </summary>
        protected void OnPlayerJoined(NetworkPlayerID playerID) {
            if (mHostPlayerID.IsLocalPlayer()) {
                for (int i = 0, imax = mMembers.Count; i < imax; ++i) {
                    NetworkPlayerID member = mMembers[i];

                    if (member != mHostPlayerID) {
                        var message = new PlayerGroupPresenceMessage(member,
                            PlayerGroupPresenceMessage.PresenceStatus.eJoined, GroupId) {
                                GroupMembers = new List<NetworkPlayerID>(mMembers)
                            };

                        Send(member, message);
                    }
                }
            }

            OnPlayerJoin.Invoke(playerID);
        }

        /// <summary>
        /// The id is removed from the Epic player id manager even when it was not a member.
        /// InternalPlayerLeave, and so OnPlayerLeave, runs only when Remove found the id, so a
        /// second leave for the same id raises nothing.
        /// </summary>
        protected void HandlePlayerLeft(NetworkPlayerID playerID) {
            bool handlePlayerLeave;
            lock (mMembers) {
                handlePlayerLeave = mMembers.Remove(playerID);
                string strID;
                playerID.GetStringIDs(out strID);
                (NetworkPlayerIDManager.Instance as EpicPlayerIDManager).RemovePlayer(strID);
            }

            if (handlePlayerLeave) {
                InternalPlayerLeave(playerID);
            }
        }

        protected virtual void InternalPlayerLeave(NetworkPlayerID playerID) {
            OnPlayerLeave(playerID);
        }

        protected virtual void InternalHostMigrated(ulong groupID, NetworkPlayerID preHost, NetworkPlayerID newHost) {
            mHostPlayerID = newHost;
            OnHostMigrated(groupID, preHost, newHost);
        }

        /// <summary>
        /// Turns on message processing before sending, then announces the local player to the host
        /// only; the host adds it through HandlePlayerJoin when the presence arrives.
        /// </summary>
        public bool Join() {
            mProcessMessage = true;
            var message = new PlayerGroupPresenceMessage(mLocalPlayerID, PlayerGroupPresenceMessage.PresenceStatus.eJoined, GroupId);
            Send(mHostPlayerID, message);
            return true;
        }

        /// <summary>
        /// Applies the closed state and size through their properties so both events fire, raises
        /// OnGroupCreated, then adds the host itself to the roster.
        /// </summary>
        public bool Create(int maxPlayers, bool startClosed) {
            mProcessMessage = true;
            IsClosed = startClosed;
            MaxMemberCount = maxPlayers;
            OnGroupCreated(GroupId);

            HandlePlayerJoin(mHostPlayerID);
            return true;
        }

        public virtual void Leave() {
            mEpicTransportLayer.LobbyDataReceived -= OnEpicLobbyDataRecieved;
        }

        /// <summary>
        /// Only the host can kick. The presence message goes to everyone and lists the roster
        /// without the kicked player. Receivers accept it only from the host they know, and the
        /// host removes the player locally at once.
        /// </summary>
        public virtual bool Kick(NetworkPlayerID playerID) {
            if (!mHostPlayerID.IsLocalPlayer()) {
                return false;
            }

            var message = new PlayerGroupPresenceMessage(playerID, PlayerGroupPresenceMessage.PresenceStatus.eKicked,
                GroupId) {
                    GroupMembers = new List<NetworkPlayerID>(mMembers)
                };

            message.GroupMembers.Remove(playerID);
            Send(message);

            HandlePlayerLeft(playerID);
            return true;
        }

        public void Send(Message msg) {
            InternalSend(msg, NetworkPlayerID.kInvalidID);
        }

        /// <summary>
        /// Sending to the local player does nothing.
        /// </summary>
        public void Send(NetworkPlayerID playerID, Message msg) {
            if (!playerID.IsLocalPlayer()) {
                InternalSend(msg, playerID);
            }
        }

        private void InternalSend(Message msg, NetworkPlayerID targetPlayer) {
            // Truncate resets the shared writer, so each message starts at offset 0 of
            // mOutgoingMessageBuffer and DataLength covers only this message.
            mOutgoingDataCachedWriter.Truncate();

            // The target goes into the wrapper header; kInvalidID marks a broadcast, and receivers
            // treat an invalid target as addressed to them.
            var message = new EpicMessageWrapper(mNetworkService.NetworkMessageFactory, targetPlayer, msg);
            
            message.Write(mOutgoingDataCachedWriter);
            int encodedDataLength = LZ4Codec.Encode(mOutgoingMessageBuffer, 0, mOutgoingDataCachedWriter.DataLength, mOutgoingEpicBuffer, 0, EpicMessageWrapper.kMaxEpicMessageSize);
            // A message that does not compress into 4096 bytes is not sent: the transport puts each
            // message back together in a 4096-byte buffer.
            if (encodedDataLength <= 0) {
                Log.Error(Log.Channel.Network, "[EOS]Group message of {0} bytes does not fit 4096 bytes compressed; not sent", mOutgoingDataCachedWriter.DataLength);
                return;
            }
            
            if (targetPlayer == NetworkPlayerID.kInvalidID) {
                SendMessageInLobbyToEveryone(mOutgoingEpicBuffer,encodedDataLength);
            }
            else {
                SendMessageInLobby(mOutgoingEpicBuffer, targetPlayer,encodedDataLength);
            }
        }
        
        /// <summary>
        /// Walks the live Epic lobby member list rather than mMembers, skipping null entries and
        /// the local player. With four lobby members including the local one, the same compressed
        /// buffer is sent three times.
        /// </summary>
        private void SendMessageInLobbyToEveryone(byte[] data, int compressedSize) {
            uint membersCount = MatchMakingHelper.GetMemberCount(LobbyId);
            for (var i = 0U; i < membersCount; ++i) {
                ProductUserId member = null;
                MatchMakingHelper.GetMemberByIndex(LobbyId, i, out member);
                if (member != null) {
                    var playerId = MatchMakingHelper.GetNetworkPlayerIDFromProductUserId(member);
                    if (!playerId.IsLocalPlayer()) {
                        SendMessageInLobby(data, playerId, compressedSize);
                    }
                }
            }
        }
        
        private void SendMessageInLobby(byte[] data, NetworkPlayerID memberId, int length) {
            mEpicTransportLayer.SendInLobbyData(data, length, memberId);
        }
        
        /// <summary>
        /// Runs for every lobby packet the transport raises; packets from the local player are
        /// ignored.
        /// </summary>
        protected virtual void OnEpicLobbyDataRecieved(byte[] data, int dataSize, NetworkPlayerID peer) {
            Array.Copy(data, 0, mIncomingEpicBuffer, 0, dataSize);
            
            if (!peer.IsLocalPlayer()) {
                int uncompressedSize = LZ4Codec.Decode(mIncomingEpicBuffer, 0, dataSize, mIncomingMessageBuffer, 0, kMaxMessageSize, false);

                if (uncompressedSize > 0) {
                    mIncomingDataCachedReader.ResetContents(mIncomingMessageBuffer, uncompressedSize);

                    var message = new EpicMessageWrapper(mNetworkService.NetworkMessageFactory);
                    // The header is read first, so a message meant for another member is skipped
                    // without reading its body.
                    message.ReadHeader(mIncomingDataCachedReader);

                    if (message.TargetPlayerID.IsLocalPlayer() || !message.TargetPlayerID.IsValid()) {
                        message.ReadBody(mIncomingDataCachedReader);
                        OnNetworkConnectionMessageReceive(peer, message.Message);
                    }
                }
            }
        }

        private void OnNetworkConnectionMessageReceive(NetworkPlayerID player, Message message) {
            if (!mProcessMessage) {
                return;
            }

            if (message.UniqueType == MessageType.ePlayerGroupPresence) {
                var presence = ((PlayerGroupPresenceMessage) message);
                if (presence.Status == PlayerGroupPresenceMessage.PresenceStatus.eJoined) {
                    // A non-host client that sees its own join, sent with a roster, adds each
                    // other listed member before itself, and so learns about players who joined
                    // before it.
                    if (!mHostPlayerID.IsLocalPlayer() && presence.PlayerID == mLocalPlayerID &&
                        presence.GroupMembers != null && presence.GroupMembers.Count > 0) {
                        foreach (var otherMember in presence.GroupMembers) {
                            if (otherMember != presence.PlayerID) {
                                HandlePlayerJoin(otherMember);
                            }
                        }
                    }

                    HandlePlayerJoin(presence.PlayerID);
                } else if (presence.Status == PlayerGroupPresenceMessage.PresenceStatus.eKicked) {
                    // Kicks are accepted only when the sender is the current host id.
                    if (player != mHostPlayerID) {
                        return;
                    }

                    HandlePlayerLeft(presence.PlayerID);
                }
            } else {
                // Every message that is not a presence message goes to OnPlayerMessage together
                // with the sending peer.
                OnPlayerMessage(player, message);
            }
        }

        public bool IsMember(NetworkPlayerID playerID) {
            return mMembers.Contains(playerID);
        }

        /// <summary>
        /// Updates the host id used by the kick checks and by OnPlayerJoined, then raises
        /// OnHostMigrated with this group's id.
        /// </summary>
        protected virtual void HostMigrated(NetworkPlayerID preHost, NetworkPlayerID newHost) {
            mHostPlayerID = newHost;
            OnHostMigrated(GroupId, preHost, newHost);
        }
    }
}
