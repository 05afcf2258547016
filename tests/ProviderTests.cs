using Carbon.Online;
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
            Assert.Null(provider.Runner.Platform);

            // A request after the shutdown starts the runner again, with a new platform.
            Assert.True(provider.Storage.DownloadStorageObject(null, "none", ".").Execute());
            Assert.True(provider.Ready);
            Assert.NotNull(provider.Runner.Platform);
            provider.Runner.Stop();
        }
    }
}
