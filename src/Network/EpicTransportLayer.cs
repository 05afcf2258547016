using System;
using System.Collections.Concurrent;
using Epic.OnlineServices.P2P;
using Carbon.Core;
using Carbon.Core.Utility.Profiler;
using Carbon.Network;
using Systems.Online.Epic.Authentication;
using Systems.Online.Network;
using Epic.OnlineServices;
using Microsoft.Extensions.ObjectPool;
using ProductUserId = Epic.OnlineServices.ProductUserId;
using System.Buffers;

namespace Systems.Online.Epic.Network
{
    /// <summary>
    /// Epic transport layer
    /// Encapsulate EOS P2P features
    /// Provides unconnection based messaging
    /// </summary>
    sealed class EpicTransportLayer : TransportLayerBase
    {
        public const string EOSSocketName = "EOSPIPE";
        /// <summary>
        /// Upper bound for one received packet, 1 MiB. It is also passed to EOS as
        /// MaxDataSizeBytes.
        /// </summary>
        private const int kP2PBufferMaxSize = 1048576;

        private P2PInterface mP2PInterface;

        // We need to remember subscription IDs in case we want to remove notifications later.
        private ulong mPeerConnectionRequestNotificationId;
        private ulong mPeerConnectionClosedNotificationId;

        // A queue of send packet commands (A command is a pair composed of a byte array and a send options).
        private ConcurrentQueue<P2PSendPacketCommand> mSendPacketCommands;

        // Packet send options and commands pool for GC optmization
        private readonly DefaultObjectPool<SendPacketOptions> sSendMsgOptionPool;
        private readonly DefaultObjectPool<P2PSendPacketCommand> sP2PMsgCommandPool;


        private bool mFlushing;

        // Buffer that receives incoming packets' datas.
        byte[] mP2PBuffer;

        // Our runner
        private EpicRunner mRunner;

        // authentication service
        private AuthenticationService mAuthenticationService;

        // Profiler
        private ScopeBasedProfiler<NetworkService.NetworkProfilerCategories> mNetworkProfiler;

        // Event
        public event DataReceivedHandler LobbyDataReceived;

        /// <summary>
        /// Width of the length prefix put in front of every outgoing message: 2 bytes.
        /// </summary>
        private readonly int mUInt16Size = sizeof(UInt16);

        #region Layer Basic Functions

        public EpicTransportLayer(EpicRunner runner, AuthenticationService authenticationService)
        {
            mP2PBuffer = new byte[kP2PBufferMaxSize];

            mFlushing = false;

            mRunner = runner;
            mAuthenticationService = authenticationService;
            // Notifications need a product user id, so they are registered only once
            // authentication has finished.
            mAuthenticationService.mOnAuthenticationTaskFinish += OnAuthTaskFinish;

            mPeerConnectionRequestNotificationId = 0;
            mPeerConnectionClosedNotificationId = 0;
            mSendPacketCommands = new ConcurrentQueue<P2PSendPacketCommand>();

            sSendMsgOptionPool = new DefaultObjectPool<SendPacketOptions>(new DefaultPooledObjectPolicy<SendPacketOptions>());
            sP2PMsgCommandPool = new DefaultObjectPool<P2PSendPacketCommand>(new DefaultPooledObjectPolicy<P2PSendPacketCommand>());
        }

        public override void Initialize(IClock clock, NetworkMessageFactory messageFactory)
        {
            mP2PInterface = mRunner.Platform.GetP2PInterface();
        }

        public void SetProfiler(ScopeBasedProfiler<NetworkService.NetworkProfilerCategories> networkProfiler)
        {
            mNetworkProfiler = networkProfiler;
        }

        public void OnAuthTaskFinish(AuthenticationService authenticationService)
        {
            InitAddNotifyPeerConnectionRequest();
            InitAddNotifyPeerConnectionClosed();

            // Unsubscribing here makes registration run once. The zero-id checks in the Init
            // methods also block a second registration.
            mAuthenticationService.mOnAuthenticationTaskFinish -= OnAuthTaskFinish;
        }

        public override void Shutdown()
        {
            mP2PInterface.RemoveNotifyPeerConnectionRequest(mPeerConnectionRequestNotificationId);
            mP2PInterface.RemoveNotifyPeerConnectionClosed(mPeerConnectionClosedNotificationId);
        }

        /// <summary>
        /// This function sends data to epic.
        /// </summary>
        /// <param name="data">A byte array containing the data to be sent to the "peer".</param>
        /// <param name="numBytesToSend">An integer, usually the length of data.</param>
        /// <param name="peer">A NetworkPlayerID identifying the peer to which to send the data.</param>
        /// <returns>'false' if the peer is the local player, otherwise 'true'.</returns>
        public override bool SendNetworkData(byte[] data, int numBytesToSend, NetworkPlayerID peer)
        {
            // Channel 0 carries game data, and Update hands channel 0 packets to OnDataReceived.
            return SendMessagePackage(data, numBytesToSend, peer, 0);
        }
        // This function send packge in lobby channel.
        public bool SendInLobbyData(byte[] data, int numBytesToSend, NetworkPlayerID peer)
        {
            // Channel 1 is delivered through LobbyDataReceived and reassembled in a buffer kept
            // apart from channel 0.
            return SendMessagePackage(data, numBytesToSend, peer, 1);
        }

        /// <summary>
        /// Prepends the payload length as a UInt16 in host byte order, which OnDataStream reads
        /// back with BitConverter.ToUInt16. For example, 300 bytes become 302: two length bytes,
        /// then the payload. The result is rented from ArrayPool and goes back to it once sent or
        /// split; the caller's array is not returned. Payloads must stay within 65535 bytes to fit
        /// the prefix.
        /// </summary>
        private void BundlePackets(ref byte[] data,ref int dataLength)
        {
            byte[] byTemp = ArrayPool<byte>.Shared.Rent(dataLength + mUInt16Size);
            Array.Copy(BitConverter.GetBytes((UInt16)dataLength), 0, byTemp, 0, mUInt16Size);
            Array.Copy(data, 0, byTemp, mUInt16Size, dataLength);
            data = byTemp;
            dataLength += mUInt16Size;
        }

        // Send func
        public bool SendMessagePackage(byte[] data, int numBytesToSend, NetworkPlayerID peer, byte channel)
        {
            // A local peer gets nothing queued, and the call returns false.
            if (peer.IsLocalPlayer())
                return false;

            // Set packet size to be send
            int sendByteSize = numBytesToSend < data.Length ? numBytesToSend : data.Length;

            // From here on, data is a rented array and sendByteSize includes the 2-byte prefix.
            BundlePackets(ref data, ref sendByteSize);

            // If this package is too large, send it in pieces. Both paths take the lock, so a small
            // packet never lands between the pieces of a large one.
            if (sendByteSize <= 1170)
            {
                lock (mLockObject)
                {
                    CreateSendPacketCommand(data, sendByteSize, peer, channel);
                }
            }
            else
            {
                lock (mLockObject)
                {
                    int finalLength = sendByteSize;
                    int currentIndex = 0;
                    while (finalLength > 0)
                    {
                        // Pieces are at most 1170 bytes, so 2502 bytes go out as 1170, 1170 and
                        // 162, each in its own rented array. Only the first piece holds the length
                        // prefix. The receiver appends pieces until the prefix plus the payload
                        // are in.
                        int size = finalLength <= 1170 ? finalLength : 1170;
                        byte[] byTemp = ArrayPool<byte>.Shared.Rent(size);
                        Array.Copy(data,currentIndex * 1170, byTemp, 0, size);
                        CreateSendPacketCommand(byTemp, size, peer, channel);
                        finalLength -= size;
                        currentIndex++;
                    }

                    // Every piece has been copied out, so the bundled array can go back to the
                    // pool now. The pieces themselves are returned in Update after sending.
                    ArrayPool<byte>.Shared.Return(data);
                }
            }

            return true;
        }

        private void CreateSendPacketCommand(byte[] data, int dataLength, NetworkPlayerID peer, byte channel)
        {
            // Warp Message with internal structure
            P2PSendPacketCommand command = sP2PMsgCommandPool.Get();

            // Set Option
            SendPacketOptions option = sSendMsgOptionPool.Get();
            // Every field is set on each use, so a pooled option carries nothing over from its
            // previous send.
            option.LocalUserId = mAuthenticationService.productUserId;
            option.SocketId = new SocketId() { SocketName = EOSSocketName };
            option.Channel = channel;
            option.Data = data;
            option.DataLength = (uint)dataLength;
            option.AllowDelayedDelivery = true;
            // Reassembly in OnDataStream counts on pieces arriving complete and in order on their
            // channel.
            option.Reliability = PacketReliability.ReliableOrdered;

            command.mPeerId = peer;
            command.mPacketOption = option;

            mSendPacketCommands.Enqueue(command);
        }

        public override void Flush()
        {
            // While this is set, Update sends the queued commands but skips receiving.
            mFlushing = true;
            Update();
            mFlushing = false;
        }

        /// <summary>
        /// Closes the connection to the specified peer.
        /// </summary>
        /// <param name="playerID">A NetworkPlayerID identifying the target of the disconnection.</param>
        public override void CloseConnection(NetworkPlayerID playerID)
        {
            CloseConnectionOptions options = new CloseConnectionOptions();
            options.LocalUserId = mAuthenticationService.productUserId;
            playerID.GetStringIDs(out var stringID);
            options.RemoteUserId = ProductUserId.FromString(stringID);
            options.SocketId = new SocketId() { SocketName = EOSSocketName };
            mP2PInterface.CloseConnection(options);
        }

        public void OnLobbyDataReceived(byte[] data, int numBytesReceived, NetworkPlayerID peer)
        {
            LobbyDataReceived?.Invoke(data, numBytesReceived, peer);
        }

        public override void Update()
        {
            // Before authentication nothing is sent or received. Queued commands wait for a later
            // Update.
            if (mAuthenticationService.productUserId == null)
                return;

            // This part can't be move to another thread
            // Since the callback func generate Console task is a main thread job
            #region Pop EOS Message Package
            using (mNetworkProfiler.StartSample(3, "MessagePosting", true))
            {
                P2PSendPacketCommand command = null;
                while (mSendPacketCommands.TryDequeue(out command))
                {
                    // Data is handed back to ArrayPool.Shared after sending, so every queued
                    // buffer must be rented from it.
                    command.Execute(mP2PInterface);
                    // Return to pool
                    ArrayPool<byte>.Shared.Return(command.mPacketOption.Data);
                    sSendMsgOptionPool.Return(command.mPacketOption);
                    sP2PMsgCommandPool.Return(command);
                }
            }
            #endregion

            #region  Update Event with EOS and Refresh Connection Information
            // This function does not deserialize anything
            // Therefore, it will not call a callback of OnDataReceived
            // Instead, we need to read EOS Message accroding to Message type
            // and turn those lower level packages into bundle package

            ReceivePacketOptions options = new ReceivePacketOptions()
            {
                LocalUserId = mAuthenticationService.productUserId,
                MaxDataSizeBytes = kP2PBufferMaxSize
            };
            ProductUserId packetSender = new ProductUserId();
            // This is what we need to change to jump platform
            SocketId socketId = new SocketId();
            uint bytesAvailable = 0;
            byte channel;

            using (mNetworkProfiler.StartSample(2, "MessageParsing", true))
            {
                // A flush only sends: waiting packets stay with EOS until the next Update.
                while (!mFlushing && GetNextReceivedPacketSize(out bytesAvailable) && bytesAvailable != 0)
                {
                    // default channel is 0
                    mP2PInterface.ReceivePacket(options, out packetSender, out socketId, out channel, out mP2PBuffer);

                    // ReceivePacket replaces mP2PBuffer through its out parameter. Packets above
                    // 65535 bytes are dropped because OnDataStream takes a ushort length. The
                    // packet has already been taken from EOS, so the loop moves on to the next
                    // one.
                    if (mP2PBuffer == null || bytesAvailable > mP2PBuffer.Length || bytesAvailable > UInt16.MaxValue)
                    {
                        Log.Error(Log.Channel.Network, "[EOS]Dropped packet with invalid size");
                        continue;
                    }

                    if (!mFlushing)
                    {
                        packetSender.ToString(out var id);
                        // here should record all the incoming event data until it's complete
                        // since it's Tcp based control flow in Cath2
                        // we can use a buffer to store it until it's complete
                        // otherwise, the game will crash since game will receive bytes stream with direction
                        OnDataStream(id, channel, mP2PBuffer, Convert.ToUInt16(bytesAvailable), out byte[] finalData, out int finalLength);
                        // finalData stays null until a whole message has been gathered, which may
                        // take several packets.
                        if (finalData != null && finalLength != 0)
                        {
                            if (channel == 0)
                            {
                                OnDataReceived(finalData, finalLength, new NetworkPlayerID(id));
                            }
                            else if (channel == 1)
                            {
                                OnLobbyDataReceived(finalData, finalLength, new NetworkPlayerID(id));
                            }
                            // The array goes back to the pool right after the handlers run, so
                            // they must not keep it.
                            ArrayPool<byte>.Shared.Return(finalData);
                        }
                    }
                }
            }
            #endregion
        }

        #endregion

        #region Event Management

        // This function will store data until it's valid to pop out as a bundle package
        // Since EOS may crack the original message apart
        private void OnDataStream(string productId, byte channel, byte[] data, ushort length, out byte[] finalData, out int finalLength)
        {
            finalData = null;
            finalLength = 0;
            // Packets from a sender unknown to the player manager are dropped without buffering.
            EpicPlayerIDManager.PlayerData source = (NetworkPlayerIDManager.Instance as EpicPlayerIDManager).FindPlayer(productId);
            if (source == null)
            {
                Log.Error(Log.Channel.Network, "[EOS]Can't found target player for data stream");
                return;
            }

            // The lobby channel has a buffer of its own, so its packets never mix with the pieces
            // of a game message.
            if (channel == 1)
            {
                // The lobby buffer is created the first time a lobby packet arrives from this
                // player.
                source = source.LobbyChannel ?? (source.LobbyChannel = new EpicPlayerIDManager.PlayerData());
            }

            source.StreamIntoPlayerBuffer(data, length);

            // The length prefix is not complete yet, so wait for more packets.
            if (source.totalLength < mUInt16Size)
                return;

            // read first two bytes to decide the length of the real data
            byte[] information = new byte[mUInt16Size];

            Array.Copy(source.Buffer, 0, information, 0, mUInt16Size);

            UInt32 finalDataLength = BitConverter.ToUInt16(information, 0);

            // The message is complete once the prefix plus the payload are buffered: a prefix of
            // 2500 needs 2502 bytes. Clear then empties this player's buffer for the next message.
            if (finalDataLength + mUInt16Size <= source.totalLength)
            {
                finalLength = Convert.ToInt32(finalDataLength);

                // The rented array may be longer than finalLength. Only the first finalLength
                // bytes are the message.
                finalData = ArrayPool<byte>.Shared.Rent(finalLength);
                Array.Copy(source.Buffer, mUInt16Size, finalData, 0, finalDataLength);

                source.Clear();
            }
        }


        // The functions defined below are helper functions for receiving packets.
        private bool GetNextReceivedPacketSize(out UInt32 bytesAvailable)
        {
            GetNextReceivedPacketSizeOptions options = new GetNextReceivedPacketSizeOptions()
            {
                LocalUserId = mAuthenticationService.productUserId,
            };

            Result result = mP2PInterface.GetNextReceivedPacketSize(options, out bytesAvailable);

            // Any non-success result ends the receive loop in Update.
            return result == Result.Success;
        }

        private void InitAddNotifyPeerConnectionRequest()
        {
            // Zero means not yet registered. Shutdown passes these ids to the Remove calls.
            if (mPeerConnectionRequestNotificationId == 0 && mAuthenticationService.productUserId != null)
            {
                AddNotifyPeerConnectionRequestOptions options = new AddNotifyPeerConnectionRequestOptions()
                {
                    LocalUserId = mAuthenticationService.productUserId,
                    SocketId = new SocketId() { SocketName = EOSSocketName }
                };

                mPeerConnectionRequestNotificationId = mP2PInterface.AddNotifyPeerConnectionRequest(options, null, OnPeerConnectionRequest);
            }
        }
        private void InitAddNotifyPeerConnectionClosed()
        {
            if (mPeerConnectionClosedNotificationId == 0 && mAuthenticationService.productUserId != null)
            {
                AddNotifyPeerConnectionClosedOptions options = new AddNotifyPeerConnectionClosedOptions()
                {
                    LocalUserId = mAuthenticationService.productUserId,
                    SocketId = new SocketId() { SocketName = EOSSocketName }
                };
                mPeerConnectionClosedNotificationId = mP2PInterface.AddNotifyPeerConnectionClosed(options, null, OnPeerConnectionClosed);
            }
        }

        // Called when a remote peer requests to establish a connection.
        void OnPeerConnectionRequest(OnIncomingConnectionRequestInfo data)
        {
            AcceptConnectionOptions options = new AcceptConnectionOptions()
            {
                LocalUserId = mAuthenticationService.productUserId,
                RemoteUserId = data.RemoteUserId,
                SocketId = new SocketId() { SocketName = EOSSocketName }
            };

            // Every incoming request on this socket name is accepted.
            mP2PInterface.AcceptConnection(options);
        }

        // Called when a peer closes the connection.
        void OnPeerConnectionClosed(OnRemoteConnectionClosedInfo data)
        {
            CloseConnectionOptions options = new CloseConnectionOptions()
            {
                LocalUserId = mAuthenticationService.productUserId,
                RemoteUserId = data.RemoteUserId,
                SocketId = new SocketId() { SocketName = EOSSocketName }
            };

            mP2PInterface.CloseConnection(options);
        }

        /// <summary>
        /// Static, so sends from every instance share this lock, and the pieces of one message are
        /// queued with nothing in between.
        /// </summary>
        private static readonly object mLockObject = new object();

        #endregion
    }
}
