/*
 * Tests of the Epic service provider's lifetime and of request termination. The assembly attribute
 * turns off parallel test runs, so these and the other test classes run one at a time. The first
 * test shuts the provider down and shows that a later request starts it again. The second
 * terminates requests in two different states and checks what their listeners see.
 */
using System.Collections.Generic;
using Carbon.Online;
using Host;
using Systems.Online.Epic;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Systems.Online.Epic.Tests
{
    public class ProviderTests
    {
        [Fact]
        public void NewProviderIsRunningAndShutdownReleasesThePlatform()
        {
            var provider = new EpicServiceProvider();
            Assert.True(provider.Ready);
            Assert.Equal(OnlineServiceStatus.Running, provider.Status);

            provider.Shutdown();
            Assert.False(provider.Ready);
            // Shutdown releases the platform.
            Assert.Null(provider.Runner.Platform);

            // A request after the shutdown starts the runner again, with a new platform.
            Assert.True(provider.Storage.DownloadStorageObject(null, "none", ".").Execute());
            Assert.True(provider.Ready);
            Assert.NotNull(provider.Runner.Platform);
            // Stops the runner that the request above started.
            provider.Runner.Stop();
        }

        [Fact]
        public void TerminatedRequestsTellTheirListenersAndAQueuedOneIsNotStarted()
        {
            // Downloads wait for a signed-in user, so without one they stay pending.
            var player = new Player("task-terminate");
            var statuses = new List<RequestStatus>();
            IRequest queued = player.Services.Storage.DownloadStorageObject(null, "none", ".");
            IRequest pending = player.Services.Storage.DownloadStorageObject(null, "none", ".");
            foreach (IRequest request in new[] { queued, pending })
            {
                request.StateChanged += (r, status) => statuses.Add(status);
                request.Execute();
            }
            // Terminated while still queued.
            Assert.True(queued.Terminate());
            // Ticks until the second request is waiting on its result, and terminates it there.
            player.Until(() => ((EpicTask)pending).EpicState == EpicTask.eEpicState.PendingResult, 5);
            Assert.True(pending.Terminate());
            // Each request raised InProgress when executed and Failed when terminated.
            Assert.Equal(new[] { RequestStatus.InProgress, RequestStatus.InProgress, RequestStatus.Failed, RequestStatus.Failed }, statuses);
            Assert.Equal(ErrorReason.UserCancellation, pending.Error.Reason);

            // The queued request still moves on to FinalizeState but raises no further status, so
            // the count stays at four.
            Assert.True(player.Until(() => ((EpicTask)queued).EpicState == EpicTask.eEpicState.FinalizeState, 5));
            Assert.Equal(4, statuses.Count);
            player.Services.Shutdown();
        }
    }
}
