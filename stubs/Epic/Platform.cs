// Stands in for the EOS C# SDK platform (Epic.OnlineServices.Platform): one player's handle on the service.
using System;
using System.Collections.Generic;

namespace Epic.OnlineServices.Platform
{
    public sealed class InitializeOptions { public string ProductName, ProductVersion; }
    public sealed class ClientCredentials { public string ClientId, ClientSecret; }

    public sealed class Options
    {
        public string ProductId, SandboxId, DeploymentId, EncryptionKey, CacheDirectory;
        public ClientCredentials ClientCredentials;
    }

    // Request callbacks and notifications wait in the platform's own queue until its Tick.
    public sealed class PlatformInterface
    {
        static readonly object sLock = new();
        static bool sInitialized;

        readonly Queue<Action> mQueue = new();
        readonly List<Func<bool>> mTickers = new();
        bool mReleased;

        internal readonly Auth.AuthInterface Auth;
        internal readonly Connect.ConnectInterface Connect;
        internal readonly UserInfo.UserInfoInterface UserInfo;
        internal readonly Stats.StatsInterface Stats;
        internal readonly PlayerDataStorage.PlayerDataStorageInterface Storage;
        internal readonly Lobby.LobbyInterface Lobby;
        internal readonly P2P.P2PInterface P2P;

        PlatformInterface()
        {
            Auth = new Auth.AuthInterface(this);
            Connect = new Connect.ConnectInterface(this);
            UserInfo = new UserInfo.UserInfoInterface(this);
            Stats = new Stats.StatsInterface(this);
            Storage = new PlayerDataStorage.PlayerDataStorageInterface(this);
            Lobby = new Lobby.LobbyInterface(this);
            P2P = new P2P.P2PInterface();
        }

        public static Result Initialize(InitializeOptions options)
        {
            lock (sLock)
            {
                Result r = string.IsNullOrEmpty(options?.ProductName) ? Result.InvalidParameters : sInitialized ? Result.AlreadyConfigured : Result.Success;
                sInitialized |= r == Result.Success;
                return r;
            }
        }

        /// <summary>
        /// Clearing the flag lets Initialize succeed again in this stub. In the EOS SDK, the SDK
        /// cannot be initialized again after Shutdown.
        /// </summary>
        public static Result Shutdown()
        {
            lock (sLock) { sInitialized = false; }
            return Result.Success;
        }

        public static PlatformInterface Create(Options options)
        {
            lock (sLock) { return sInitialized && !string.IsNullOrEmpty(options?.ProductId) ? new PlatformInterface() : null; }
        }

        // The platform's users drop out of their lobbies (Disconnected); its queue is not run again.
        public void Release()
        {
            lock (mQueue) { mReleased = true; }
            OnlineService.Instance.Release(this);
        }

        // Runs what was queued before this Tick, moves each transfer one step, sends due expiration notices.
        public void Tick()
        {
            Action[] batch;
            Func<bool>[] tickers;
            lock (mQueue)
            {
                if (mReleased) { return; }
                batch = mQueue.ToArray();
                mQueue.Clear();
                tickers = mTickers.ToArray();
            }
            foreach (Action action in batch) { action(); }
            foreach (Func<bool> ticker in tickers)
            {
                if (ticker()) { lock (mQueue) { mTickers.Remove(ticker); } }
            }
            Connect.CheckExpiration();
        }

        internal void Post(Action action) { lock (mQueue) { if (!mReleased) { mQueue.Enqueue(action); } } }

        // A ticker runs once a Tick until it returns true.
        internal void AddTicker(Func<bool> ticker) { lock (mQueue) { if (!mReleased) { mTickers.Add(ticker); } } }

        public Auth.AuthInterface GetAuthInterface() => Auth;
        public Connect.ConnectInterface GetConnectInterface() => Connect;
        public UserInfo.UserInfoInterface GetUserInfoInterface() => UserInfo;
        public Stats.StatsInterface GetStatsInterface() => Stats;
        public PlayerDataStorage.PlayerDataStorageInterface GetPlayerDataStorageInterface() => Storage;
        public Lobby.LobbyInterface GetLobbyInterface() => Lobby;
        public P2P.P2PInterface GetP2PInterface() => P2P;
    }
}
