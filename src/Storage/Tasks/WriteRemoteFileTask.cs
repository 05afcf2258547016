/*
 * Uploads an in-memory copy of a stream to Epic player data storage under the caller's file name
 * with spaces turned into underscores, as a task that the runner drives through state changes. The
 * constructor copies the stream's remaining bytes at once. Once a product user ID exists, one
 * WriteFile transfer starts, and the SDK pulls the data through OnFileWriteData, which serves
 * successive slices of that copy. OnFileWriteComplete sets success, with the original name as the
 * result, or error. The Complete state releases the transfer handle, and FinalizeState maps any
 * error to the request status.
 */
using System;
using System.IO;
using Carbon.Core;
using Carbon.Online;
using static Systems.Online.Epic.EpicTask;
using Epic.OnlineServices;
using PlayerDataStorage = Epic.OnlineServices.PlayerDataStorage;

namespace Systems.Online.Epic.Storage.Tasks
{
    using EOSWriteResult = global::Epic.OnlineServices.PlayerDataStorage.WriteResult;
    using EOSWriteFileDataCallbackInfo = global::Epic.OnlineServices.PlayerDataStorage.WriteFileDataCallbackInfo;
    using EOSWriteFileCallbackInfo = global::Epic.OnlineServices.PlayerDataStorage.WriteFileCallbackInfo;

    internal class WriteRemoteFileTask : EpicTask<string>
    {
        private static uint mMaxChunkSize = 4096;
        private readonly EpicRunner mRunner;
        private readonly string mFileName;
        private readonly string mOriginalFileName;
        private readonly MemoryStream mData;
        private Authentication.AuthenticationService mAuthenticationService;
        private PlayerDataStorage.PlayerDataStorageFileTransferRequest mTransferHandle;
        /// <summary>
        /// Bytes to upload, counted from the stream's position at construction.
        /// </summary>
        private uint mTotalSize;
        /// <summary>
        /// Bytes already handed to the SDK, which is also the read offset into mData.
        /// </summary>
        private uint mCurrentIndex;
        private bool mIsWriting;

        public WriteRemoteFileTask(EpicRunner runner, string fileName, Stream data, Authentication.AuthenticationService authenticationService) : base(null)
        {
            mRunner = runner;
            mEpicStateHandler = OnEpicStateChanged;
            mOriginalFileName = fileName;
            mFileName = fileName.Replace(' ', '_');
            mAuthenticationService = authenticationService;
            // Only the bytes from the current position onward are taken; a 10000-byte stream at
            // position 2000 gives 8000. Length and Position need a seekable stream.
            mTotalSize = (uint)(data.Length - data.Position);
            var buffer = new byte[mTotalSize];
            mData = new MemoryStream(buffer);
            // Reads until the buffer is full, as a single Read may return fewer bytes than asked.
            data.ReadExactly(buffer, 0, (int)mTotalSize);
        }

        protected void OnEpicStateChanged(EpicTask<string> task, eEpicState oldState, eEpicState newState)
        {
            switch (newState)
            {
                case eEpicState.Enqueue:
                    mRunner.EnqueueTask(this);
                    break;
                case eEpicState.Activate:
                    EpicState = eEpicState.PendingResult;
                    break;
                case eEpicState.PendingResult:
                    // The transfer starts only once the user is signed in; mIsWriting keeps later
                    // pending passes from starting a second one.
                    if (mAuthenticationService.productUserId != null && !mIsWriting)
                    {
                        var query = new PlayerDataStorage.WriteFileOptions();
                        query.LocalUserId = mAuthenticationService.productUserId;
                        query.Filename = mFileName;
                        query.ChunkLengthBytes = mMaxChunkSize;
                        query.WriteFileDataCallback = OnFileWriteData;
                        mTransferHandle = mRunner.Platform.GetPlayerDataStorageInterface().WriteFile(query, null, OnFileWriteComplete);

                        // A null handle means the SDK never started the upload, so the task fails
                        // here.
                        if (mTransferHandle == null)
                        {
                            mTaskError = new EpicError()
                            {
                                Reason = ErrorReason.Unknown,
                                Message = $"[EOS] Unable to write file {mFileName}."
                            };

                            EpicState = eEpicState.ResultError;
                            return;
                        }

                        mIsWriting = true;
                        EpicState = eEpicState.PendingResult;
                    }
                    break;
                case eEpicState.Complete:
                    // Setting the handle to null after Release stops a second Complete from
                    // releasing it again.
                    if (mTransferHandle != null)
                    {
                        mTransferHandle.Release();
                        mTransferHandle = null;
                    }
                    break;
                case eEpicState.FinalizeState:
                    if(mTaskError != null)
                        Status = RequestStatus.Error;
                    else
                        Status = RequestStatus.Success;
                    break;
            }
        }

        /// <summary>
        /// The SDK calls this for each chunk. With 10000 bytes and a 4096-byte buffer it returns
        /// 4096 bytes with ContinueWriting, 4096 more, then 1808 bytes with CompleteRequest.
        /// </summary>
        private EOSWriteResult OnFileWriteData(EOSWriteFileDataCallbackInfo data, out byte[] outDataBuffer)
        {
            // An empty upload ends on the first call with an empty buffer.
            if (mCurrentIndex == mTotalSize)
            {
                outDataBuffer = new byte[0];
                return EOSWriteResult.CompleteRequest;
            }

            uint sizeToRead = mTotalSize - mCurrentIndex;
            // A chunk never exceeds what is left or what the SDK's buffer can take.
            uint clampedBytesToWrite = sizeToRead < data.DataBufferLengthBytes ? sizeToRead : data.DataBufferLengthBytes;

            outDataBuffer = new byte[clampedBytesToWrite];

            // Seeking to the count already sent makes each call continue where the previous one
            // stopped.
            mData.Position = mCurrentIndex;
            var clampedBytesRead = (uint)mData.Read(outDataBuffer, 0, (int)clampedBytesToWrite);
            mCurrentIndex += clampedBytesRead;

            if (mCurrentIndex == mTotalSize)
            {
                return EOSWriteResult.CompleteRequest;
            }

            return EOSWriteResult.ContinueWriting;
        }

        private void OnFileWriteComplete(EOSWriteFileCallbackInfo data)
        {
            if (data.ResultCode != global::Epic.OnlineServices.Result.Success)
            {
                // The SDK result is logged by name before the task error is chosen.
                Log.Error(Log.Channel.Online, "[EOS] Write File Failed, Reason: {0}", Enum.GetName(typeof(Result), data.ResultCode));
                if (mTaskError != null)
                {
                    Log.Error(Log.Channel.Online, mTaskError.Message);
                }
                else
                {
                    mTaskError = EpicError.FeatureUnavailableErr;
                }

                EpicState = eEpicState.ResultError;
                return;
            }

            // The result is the caller's name with its spaces, not the name stored in the service.
            mTaskResult = mOriginalFileName;
            EpicState = eEpicState.ResultSuccess;
        }

    }
}
