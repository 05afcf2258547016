// Stands in for the EOS C# SDK player data storage (Epic.OnlineServices.PlayerDataStorage).
using System;
using System.Collections.Generic;
using System.IO;
using Epic.OnlineServices.Platform;

namespace Epic.OnlineServices.PlayerDataStorage
{
    public enum ReadResult { ContinueReading, FailRequest, CancelRequest }
    public enum WriteResult { ContinueWriting, CompleteRequest, FailRequest, CancelRequest }
    public class ReadFileDataCallbackInfo { public uint TotalFileSizeBytes; public byte[] DataChunk; }
    public class WriteFileDataCallbackInfo { public uint DataBufferLengthBytes; }
    public class ReadFileCallbackInfo { public Result ResultCode; }
    public class WriteFileCallbackInfo : ReadFileCallbackInfo { }
    public delegate ReadResult OnReadFileDataCallback(ReadFileDataCallbackInfo data);
    public delegate WriteResult OnWriteFileDataCallback(WriteFileDataCallbackInfo data, out byte[] outDataBuffer);
    public delegate void OnReadFileCompleteCallback(ReadFileCallbackInfo data);
    public delegate void OnWriteFileCompleteCallback(WriteFileCallbackInfo data);
    public class FileOptions { public ProductUserId LocalUserId; public string Filename; }
    public class ReadFileOptions : FileOptions { public uint ReadChunkLengthBytes; public OnReadFileDataCallback ReadFileDataCallback; }
    public class WriteFileOptions : FileOptions { public uint ChunkLengthBytes; public OnWriteFileDataCallback WriteFileDataCallback; }

    public sealed class PlayerDataStorageFileTransferRequest
    {
        internal volatile bool Canceled, Done;

        // The transfer ends as Canceled on the platform's next Tick.
        public Result CancelRequest()
        {
            Canceled = !Done;
            return Done ? Result.NotFound : Result.Success;
        }

        /// <summary>
        /// Release does nothing in this stub, while in the EOS SDK it frees the request's handle.
        /// </summary>
        public void Release() { }
    }

    // Files by name per product user. One chunk of the asked size moves per Tick, then the completion callback runs.
    public sealed class PlayerDataStorageInterface
    {
        readonly PlatformInterface mPlatform;
        static OnlineService S => OnlineService.Instance;

        internal PlayerDataStorageInterface(PlatformInterface platform) { mPlatform = platform; }

        // step gives the transfer's result once it is over, else null.
        PlayerDataStorageFileTransferRequest Start(FileOptions options, Delegate onData, Func<Result?> step, Action<Result> complete)
        {
            if (OnlineService.Id(options.LocalUserId) == null || string.IsNullOrEmpty(options.Filename) || onData == null) { return null; }
            var request = new PlayerDataStorageFileTransferRequest();
            mPlatform.AddTicker(() =>
            {
                Result? result = request.Canceled ? Result.Canceled : step();
                request.Done = result != null;
                if (result != null) { complete(result.Value); }
                return result != null;
            });
            return request;
        }

        static Result Stop(bool cancel) => cancel ? Result.Canceled : Result.UnexpectedError;

        // A missing file completes with NotFound.
        public PlayerDataStorageFileTransferRequest ReadFile(ReadFileOptions options, object clientData, OnReadFileCompleteCallback completionCallback)
        {
            int chunk = options.ReadChunkLengthBytes > 0 ? (int)options.ReadChunkLengthBytes : 4096, offset = 0;
            byte[] file;
            lock (S.Lock) { file = S.Files.GetValueOrDefault(OnlineService.Id(options.LocalUserId) ?? "")?.GetValueOrDefault(options.Filename ?? ""); }
            return Start(options, options.ReadFileDataCallback, () =>
            {
                if (file == null) { return Result.NotFound; }
                var piece = new byte[Math.Min(chunk, file.Length - offset)];
                Array.Copy(file, offset, piece, 0, piece.Length);
                offset += piece.Length;
                ReadResult r = options.ReadFileDataCallback(new ReadFileDataCallbackInfo { TotalFileSizeBytes = (uint)file.Length, DataChunk = piece });
                return r != ReadResult.ContinueReading ? Stop(r == ReadResult.CancelRequest) : offset < file.Length ? null : Result.Success;
            }, r => completionCallback?.Invoke(new ReadFileCallbackInfo { ResultCode = r }));
        }

        // The file is stored when the data callback answers CompleteRequest.
        public PlayerDataStorageFileTransferRequest WriteFile(WriteFileOptions options, object clientData, OnWriteFileCompleteCallback completionCallback)
        {
            uint chunk = options.ChunkLengthBytes > 0 ? options.ChunkLengthBytes : 4096;
            var written = new MemoryStream();
            return Start(options, options.WriteFileDataCallback, () =>
            {
                WriteResult r = options.WriteFileDataCallback(new WriteFileDataCallbackInfo { DataBufferLengthBytes = chunk }, out byte[] buffer);
                buffer ??= Array.Empty<byte>();
                if (buffer.Length > chunk || (r != WriteResult.ContinueWriting && r != WriteResult.CompleteRequest))
                {
                    return buffer.Length > chunk ? Result.LimitExceeded : Stop(r == WriteResult.CancelRequest);
                }
                written.Write(buffer, 0, buffer.Length);
                if (r == WriteResult.ContinueWriting) { return null; }
                lock (S.Lock) { OnlineService.Of(S.Files, OnlineService.Id(options.LocalUserId))[options.Filename] = written.ToArray(); }
                return Result.Success;
            }, r => completionCallback?.Invoke(new WriteFileCallbackInfo { ResultCode = r }));
        }
    }
}
