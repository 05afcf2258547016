/*
 * Reads a player data storage file from Epic into memory and returns it as a storage object, as a
 * task that the runner drives through state changes. After a product user ID exists, StartRead
 * opens a single ReadFile transfer. OnReadFileDataCallback then collects the streamed chunks into
 * a buffer sized from the reported file total, and OnReadFileCompleteCallback either wraps that
 * buffer as the result or records an error. Finalize maps any recorded error to the request
 * status, and a timeout cancels an open transfer.
 */
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Storage;
using static Systems.Online.Epic.EpicTask;
using Epic.OnlineServices;
using System;
using PlayerDataStorage = Epic.OnlineServices.PlayerDataStorage;

namespace Systems.Online.Epic.Storage.Tasks
{
    using EOSReadResult = global::Epic.OnlineServices.PlayerDataStorage.ReadResult;
    using EOSReadFileDataCallbackInfo = global::Epic.OnlineServices.PlayerDataStorage.ReadFileDataCallbackInfo;
    using EOSReadFileCallbackInfo = global::Epic.OnlineServices.PlayerDataStorage.ReadFileCallbackInfo;

    /// <summary>
    /// Epic Task to read a player data storage file from Epic to game.
    /// </summary>
    internal class ReadRemoteFileTask : EpicTask<IStorageObject>
    {
        private readonly Authentication.AuthenticationService mAuthService;
        private readonly EpicRunner mRunner;
        /// <summary>
        /// Name sent to the service, with each space turned into an underscore.
        /// </summary>
        private readonly string mFileName;
        /// <summary>
        /// Name as the caller gave it, used for the returned object.
        /// </summary>
        private readonly string mOriginalFileName;
        /// <summary>
        /// Empty until a chunk reports a nonzero file size, then sized to the whole file.
        /// </summary>
        private byte[] mBuffer;
        private int mBufferIndx;
        /// <summary>
        /// Guards against opening a second transfer on later PendingResult passes.
        /// </summary>
        private bool mIsReading;
        private const uint mMaxChunkSize = 4096;
        private PlayerDataStorage.PlayerDataStorageFileTransferRequest mFileTransferRequestHandler;

        public ReadRemoteFileTask(EpicRunner runner, string filename, Authentication.AuthenticationService authService) : base(null)
        {
            mAuthService = authService;
            mOriginalFileName = filename;
            mFileName = filename.Replace(' ', '_');
            mRunner = runner;
            mEpicStateHandler = OnEpicStateChanged;
            mBuffer = new byte[] { };
            mBufferIndx = 0;
            mFileTransferRequestHandler = null;
        }

        protected void OnEpicStateChanged(EpicTask<IStorageObject> task, eEpicState preState, eEpicState curState)
        {
            switch (curState)
            {
                case eEpicState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;
                case eEpicState.Activate:
                    EpicState = eEpicState.PendingResult;
                    break;
                case eEpicState.PendingResult:
                    // Reading waits until the user is signed in, and starts once.
                    if (mAuthService.productUserId != null && !mIsReading)
                    {
                        StartRead();
                    }
                    break;
                case eEpicState.ResultTimeout:
                    if (mFileTransferRequestHandler != null)
                    {
                        mFileTransferRequestHandler.CancelRequest();
                    }
                    break;
                case eEpicState.FinalizeState:
                    Finalize();
                    break;
            }
        }

        private void StartRead()
        {
            var epicPlayerInterface = mRunner.Platform.GetPlayerDataStorageInterface();
            var options = new PlayerDataStorage.ReadFileOptions()
            {
                LocalUserId = mAuthService.productUserId,
                Filename = mFileName,

                ReadFileDataCallback = OnReadFileDataCallback,

                ReadChunkLengthBytes = mMaxChunkSize
            };

            mFileTransferRequestHandler = epicPlayerInterface.ReadFile(options, null, OnReadFileCompleteCallback);

            // A null handle means the transfer never started and no callbacks will come, so the
            // task fails at once.
            if (mFileTransferRequestHandler == null)
            {
                mTaskError = new EpicError()
                {
                    Reason = ErrorReason.Unknown,
                    Message = $"[EOS] Unable to read file {mFileName}."
                };

                EpicState = eEpicState.ResultError;
                return;
            }

            mIsReading = true;
            EpicState = eEpicState.PendingResult;
        }

        private void Finalize()
        {
            if (mTaskError != null)
                Status = RequestStatus.Error;
            else
                Status = RequestStatus.Success;
        }

        /// <summary>
        /// Runs per chunk. For a 5000-byte file the first call sizes the buffer to 5000, and chunks
        /// of 4096 and 904 bytes are copied to offsets 0 and 4096.
        /// </summary>
        private EOSReadResult OnReadFileDataCallback(EOSReadFileDataCallbackInfo data)
        {
            if (data == null)
            {
                mTaskError = new EpicError()
                {
                    ErrorCode = 0,
                    Reason = ErrorReason.Unknown,
                    Message = $"[EOS] Player data storage: could not receive data: Data pointer is null."
                };
                return EOSReadResult.FailRequest;
            }

            if (mBuffer.Length == 0)
            {
                // For an empty file nothing is copied, and success returns an object with an empty
                // buffer.
                if (data.TotalFileSizeBytes == 0)
                {
                    return EOSReadResult.ContinueReading;
                }
                else
                {
                    Array.Resize(ref mBuffer, Convert.ToInt32(data.TotalFileSizeBytes));
                }
            }

            // A chunk larger than the space left fails the whole request; its message is logged
            // when the completion callback sees the failure.
            if (mBuffer.Length - mBufferIndx < data.DataChunk.Length)
            {
                mTaskError = new EpicError()
                {
                    ErrorCode = 0,
                    Reason = ErrorReason.Unknown,
                    Message = $"[EOS] Player data storage: could not receive data: too much of it."
                };
                return EOSReadResult.FailRequest;
            }

            Buffer.BlockCopy(data.DataChunk, 0, mBuffer, mBufferIndx, data.DataChunk.Length);
            mBufferIndx += data.DataChunk.Length;

            return EOSReadResult.ContinueReading;
        }

        private void OnReadFileCompleteCallback(EOSReadFileCallbackInfo data)
        {
            if (data != null)
            {
                switch (data.ResultCode)
                {
                    case global::Epic.OnlineServices.Result.Success:
                        // Both name arguments get the caller's original name, and the buffer is
                        // passed as it is.
                        mTaskResult = new EpicStorageObject(mOriginalFileName, mOriginalFileName, mBuffer);
                        EpicState = eEpicState.ResultSuccess;
                        break;
                    default:
                        // A data-callback error takes priority and is logged; otherwise the
                        // generic feature-unavailable error is recorded.
                        if (mTaskError != null)
                        {
                            Log.Error(Log.Channel.Online, mTaskError.Message);
                        }
                        else
                        {
                            mTaskError = EpicError.FeatureUnavailableErr;
                        }

                        EpicState = eEpicState.ResultError;
                        break;
                }
            }
        }
    }
}
