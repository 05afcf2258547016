/*
 * Registers an analytics service named "analytics" on the Epic runner; PublishMetrics answers each
 * call with an UnimplementedTask request and does not read the metrics passed in.
 */
using Carbon.Core;
using Carbon.Online;
using Carbon.Online.Analytics;
using System.Collections.Generic;

namespace Systems.Online.Epic.Analytics
{
    class AnalyticsService : ServiceProxy, IAnalyticsService
    {
        public AnalyticsService(EpicRunner runner) : base(runner, "analytics")
        {
        }

        public IRequest<EmptyResponse> PublishMetrics(IEnumerable<IMetric> metrics)
        {
            return new UnimplementedTask<EmptyResponse>();
        }
    }
}
