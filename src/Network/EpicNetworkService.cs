/*
 * Builds the Epic networking stack and hands it to the base network service. The player ID manager
 * and transport layer are built from the authentication and profile services. A connection manager
 * is created, and a session manager wraps that same connection manager. Each network update first
 * runs the caller's callback, then the base update.
 */
using Carbon.Online.Profile;
using Systems.Online.Epic.Authentication;
using Systems.Online.Epic.Profile;

namespace Systems.Online.Epic.Network
{
    sealed class EpicNetworkService : Online.Network.NetworkService
    {
        public delegate void NetworkUpdateHandler();
        readonly NetworkUpdateHandler mNetworkUpdateCallback;

        public EpicNetworkService(EpicRunner runner, NetworkUpdateHandler updateCallback, AuthenticationService authenticationService, EpicProfileService epicProfileService)
            : base()
        {
            mNetworkUpdateCallback = updateCallback;

            var playerIDManager = new EpicPlayerIDManager(authenticationService, epicProfileService);
            var transportLayer = new EpicTransportLayer(runner, authenticationService);
            var connManager = new EpicConnectionManager();
            var sessionManager = new EpicSessionManager(connManager);
            
            Online.Network.NetworkService.sNetworkServiceThreaded.Value = false;
            base.Initialize(sessionManager, connManager, transportLayer, playerIDManager);

            // Inject profiler after object is created.
            transportLayer.SetProfiler(mNetworkProfiler);
        }

        /// <summary>
        /// Forwards to the connection manager only when the base has one; otherwise the call does
        /// nothing.
        /// </summary>
        public void SetDebugPlayerPing(Carbon.Network.IDebugPlayerPing playerPing)
        {
            if (ConnectionManager != null)
                ConnectionManager.SetDebugPlayerPing(playerPing);
        }

        public override void Shutdown()
        {
            base.Shutdown();
        }

        protected override void UpdateNetwork()
        {
            // The callback is optional; null is skipped.
            if(mNetworkUpdateCallback != null)
                mNetworkUpdateCallback();

            base.UpdateNetwork();
        }
    }
}
