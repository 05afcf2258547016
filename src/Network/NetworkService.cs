using System.Threading;
using Carbon.Core;
using Carbon.Core.Utility.Profiler;
using Carbon.Network;

namespace Systems.Online.Network
{
    /// <summary>
    /// Wires the transport, connection, session and player id managers to one clock and message
    /// factory, and updates them: from Update, or from a thread of its own when threaded.
    /// </summary>
    public abstract class NetworkService : INetworkService
    {
        public enum NetworkProfilerCategories
        {
            Transport,
            Connections,
            Receive,
            Send,
        }

        /// <summary>
        /// Read by Initialize: whether this thread's next service runs on a thread of its own.
        /// </summary>
        public static readonly ThreadLocal<bool> sNetworkServiceThreaded = new ThreadLocal<bool>(() => true);

        const int kThreadIntervalMS = 10;

        protected readonly ScopeBasedProfiler<NetworkProfilerCategories> mNetworkProfiler = new ScopeBasedProfiler<NetworkProfilerCategories>();
        readonly RealTimeClock mClock = new RealTimeClock();
        Thread mThread;
        volatile bool mThreadRunning;

        public ISessionConnectionManager SessionManager { get; private set; }
        public ConnectionManagerBase ConnectionManager { get; private set; }
        public TransportLayerBase TransportLayer { get; private set; }
        public NetworkPlayerIDManager PlayerIDManager { get; private set; }
        public NetworkMessageFactory NetworkMessageFactory { get; } = new NetworkMessageFactory();
        public ScopeBasedProfiler<NetworkProfilerCategories> Profiler => mNetworkProfiler;
        public bool IsThreaded => mThread != null;

        protected void Initialize(ISessionConnectionManager sessionManager, ConnectionManagerBase connectionManager, TransportLayerBase transportLayer, NetworkPlayerIDManager playerIDManager)
        {
            SessionManager = sessionManager;
            ConnectionManager = connectionManager;
            TransportLayer = transportLayer;
            PlayerIDManager = playerIDManager;

            mClock.StartClock();
            playerIDManager.Initialize(mClock, NetworkMessageFactory);
            transportLayer.Initialize(mClock, NetworkMessageFactory);
            connectionManager.Initialize(mClock, NetworkMessageFactory, transportLayer);
            sessionManager.Initialize(mClock, NetworkMessageFactory, transportLayer);

            if (sNetworkServiceThreaded.Value)
            {
                mThreadRunning = true;
                mThread = new Thread(RunThread) { IsBackground = true, Name = "NetworkService" };
                mThread.Start();
            }
        }

        public void Update()
        {
            if (mThread == null)
                UpdateNetwork();
        }

        protected virtual void UpdateNetwork()
        {
            using (mNetworkProfiler.StartSample((int)NetworkProfilerCategories.Transport, "Transport", true))
                TransportLayer.Update();
            using (mNetworkProfiler.StartSample((int)NetworkProfilerCategories.Connections, "Connections", true))
            {
                ConnectionManager.Update();
                SessionManager.Update();
            }
        }

        public virtual void Shutdown()
        {
            if (mThread != null)
            {
                mThreadRunning = false;
                if (mThread != Thread.CurrentThread)
                    mThread.Join();
                mThread = null;
            }

            SessionManager.Shutdown();
            ConnectionManager.Shutdown();
            TransportLayer.Shutdown();
        }

        void RunThread()
        {
            // The player id manager is per thread; this thread works for the one that made the service.
            NetworkPlayerIDManager.Instance = PlayerIDManager;
            while (mThreadRunning)
            {
                UpdateNetwork();
                Thread.Sleep(kThreadIntervalMS);
            }
        }
    }
}
