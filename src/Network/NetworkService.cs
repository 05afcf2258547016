/*
 * Keeps the session, connection and transport managers given to Initialize and hands each of them,
 * along with the player id manager, one shared started clock and message factory. It then updates
 * or shuts them down as a group. Initialize must run before Update or Shutdown, because both use
 * the properties it sets. Whether Update does any work is fixed during Initialize by a
 * thread-local flag read on the calling thread; when that flag is true, Update does nothing.
 */
using System.Threading;
using Carbon.Core;
using Carbon.Core.Utility.Profiler;
using Carbon.Network;

namespace Systems.Online.Network
{
    /// <summary>
    /// Wires the transport, connection, session and player id managers to one clock and message
    /// factory, and updates them from Update unless the service is threaded.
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
        /// Read by Initialize: whether this thread's next service is updated by a thread of its own.
        /// </summary>
        public static readonly ThreadLocal<bool> sNetworkServiceThreaded = new ThreadLocal<bool>(() => true);

        protected readonly ScopeBasedProfiler<NetworkProfilerCategories> mNetworkProfiler = new ScopeBasedProfiler<NetworkProfilerCategories>();
        /// <summary>
        /// A single clock is shared by all managers, so their elapsed times count from the same
        /// start.
        /// </summary>
        readonly RealTimeClock mClock = new RealTimeClock();

        public ISessionConnectionManager SessionManager { get; private set; }
        public ConnectionManagerBase ConnectionManager { get; private set; }
        public TransportLayerBase TransportLayer { get; private set; }
        public NetworkMessageFactory NetworkMessageFactory { get; } = new NetworkMessageFactory();
        bool mIsThreaded;

        protected void Initialize(ISessionConnectionManager sessionManager, ConnectionManagerBase connectionManager, TransportLayerBase transportLayer, NetworkPlayerIDManager playerIDManager)
        {
            SessionManager = sessionManager;
            ConnectionManager = connectionManager;
            TransportLayer = transportLayer;

            // The clock is started before any manager receives it, so every elapsed time they read
            // counts from this Initialize.
            mClock.StartClock();
            playerIDManager.Initialize(mClock, NetworkMessageFactory);
            transportLayer.Initialize(mClock, NetworkMessageFactory);
            // The transport is initialized before the connection and session managers, and each of
            // those is passed it.
            connectionManager.Initialize(mClock, NetworkMessageFactory, transportLayer);
            sessionManager.Initialize(mClock, NetworkMessageFactory, transportLayer);
            // The flag defaults to true, so Update runs the network only if the initializing
            // thread set it to false beforehand.
            mIsThreaded = sNetworkServiceThreaded.Value;
        }

        public void Update()
        {
            if (!mIsThreaded)
                UpdateNetwork();
        }

        /// <summary>
        /// Each tick goes transport first, then connections, then sessions. An override can add
        /// work before or after this sequence.
        /// </summary>
        protected virtual void UpdateNetwork()
        {
            TransportLayer.Update();
            ConnectionManager.Update();
            SessionManager.Update();
        }

        /// <summary>
        /// Shutdown runs in the reverse of the update order: sessions, then connections, then
        /// transport. Every property it uses is set only by Initialize.
        /// </summary>
        public virtual void Shutdown()
        {
            SessionManager.Shutdown();
            ConnectionManager.Shutdown();
            TransportLayer.Shutdown();
        }
    }
}
