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
        }
    }
}
