/*
 * Downloads a player data storage file from Epic and writes it into a local folder, as a task that
 * the runner drives through state changes. Once a product user ID exists, StartRead opens one
 * ReadFile transfer. The SDK then streams the file in chunks of up to 4096 bytes through
 * OnReadFileDataCallback, which copies them into a buffer sized from the total the first chunk
 * reports. OnReadFileCompleteCallback writes that buffer to disk on success and otherwise sets the
 * error state, and Finalize turns any recorded error into the request status. A timeout cancels an
 * open transfer.
 */
using System;
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Storage;
using static Systems.Online.Epic.EpicTask;
using Epic.OnlineServices;
using PlayerDataStorage = Epic.OnlineServices.PlayerDataStorage;

namespace Systems.Online.Epic.Storage.Tasks
{
    using EOSReadResult = global::Epic.OnlineServices.PlayerDataStorage.ReadResult;
    using EOSReadFileDataCallbackInfo = global::Epic.OnlineServices.PlayerDataStorage.ReadFileDataCallbackInfo;
    using EOSReadFileCallbackInfo = global::Epic.OnlineServices.PlayerDataStorage.ReadFileCallbackInfo;

    /// <summary>
    /// Epic Task to download a player data storage file from Epic to game.
    /// </summary>
    internal class DownloadRemoteFileTask : EpicTask<EmptyResponse>
    {
        private readonly Authentication.AuthenticationService mAuthService;
        private readonly EpicRunner mRunner;
        private readonly string mFileName;
        private readonly string mOriginalFileName;
        private readonly string mFileDir;
        /// <summary>
        /// Stays empty until a chunk reports a nonzero total, then is sized to the whole file.
        /// </summary>
        private byte[] mBuffer;
        /// <summary>
        /// Next free position in mBuffer, which is also the number of bytes received so far.
        /// </summary>
        private int mBufferIndx;
        /// <summary>
        /// Set once ReadFile has started, so later PendingResult passes don't open a second
        /// transfer.
        /// </summary>
        private bool mIsReading;
        /// <summary>
        /// Chunk length asked of the SDK for each data callback.
        /// </summary>
        private const uint mMaxChunkSize = 4096;
        private PlayerDataStorage.PlayerDataStorageFileTransferRequest mFileTransferRequestHandler;

        public DownloadRemoteFileTask(EpicRunner runner, string filename, string fileDir, Authentication.AuthenticationService authService) : base(null)
        {
            mAuthService = authService;
            mOriginalFileName = filename;
            mFileDir = fileDir;
            // Spaces become underscores in the name sent to the service, so "My Save" is stored as
            // "My_Save"; the unaltered name is kept separately and names the file written to fileDir.
            mFileName = filename.Replace(' ', '_');
            mRunner = runner;
            mEpicStateHandler = OnEpicStateChanged;
            mBuffer = new byte[] { };
            mBufferIndx = 0;
            mFileTransferRequestHandler = null;
        }

        protected void OnEpicStateChanged(EpicTask<EmptyResponse> task, eEpicState preState, eEpicState curState)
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
                    // Waits without failing until the user is signed in; the mIsReading check lets
                    // only one read start.
                    if (mAuthService.productUserId != null && !mIsReading)
                    {
                        StartRead();
                    }
                    break;
                case eEpicState.ResultTimeout:
                    // Only a started transfer can be cancelled; before StartRead the handle is
                    // still null.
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

            // A null handle means the transfer did not start, so no callbacks will follow and the
            // task has to fail here.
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
        /// Called once per received chunk. For a 10000-byte file, the first call sizes the buffer
        /// to 10000, then chunks of 4096, 4096 and 1808 bytes land at offsets 0, 4096 and 8192,
        /// leaving mBufferIndx at 10000.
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
                // An empty file leaves the buffer empty and copies nothing, so a successful
                // completion writes a zero-length file.
                if (data.TotalFileSizeBytes == 0)
                {
                    return EOSReadResult.ContinueReading;
                }
                else
                {
                    // Convert.ToInt32 throws OverflowException for a size above int.MaxValue.
                    Array.Resize(ref mBuffer, Convert.ToInt32(data.TotalFileSizeBytes));
                }
            }

            // Rejects a chunk that would run past the announced size. For example, with 9000 of
            // 10000 bytes held, a 4096-byte chunk fails. The error set here is the one the
            // completion callback later logs.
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
                        // A file that cannot be written (no such folder, say) ends the task in error.
                        try
                        {
                            // The local file takes the caller's unaltered name, spaces included,
                            // inside mFileDir.
                            System.IO.File.WriteAllBytes(System.IO.Path.Combine(mFileDir, mOriginalFileName), mBuffer);
                            EpicState = eEpicState.ResultSuccess;
                        }
                        catch (Exception e) when (e is System.IO.IOException || e is UnauthorizedAccessException)
                        {
                            mTaskError = new EpicError() { Reason = ErrorReason.Unknown, Exception = e, Message = e.Message };
                            EpicState = eEpicState.ResultError;
                        }
                        break;
                    default:
                        // An error already recorded by the data callback is logged and kept;
                        // otherwise the generic feature-unavailable error is recorded.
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
