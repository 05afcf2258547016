/*
 * A request that never reaches the runner: Execute fails it at once with the feature-unavailable
 * error.
 */
using Carbon.Online;

namespace Systems.Online.Epic
{
    internal class UnimplementedTask<TGameResp> : EpicTask<TGameResp>
    {
        public UnimplementedTask() : base(null)
        {
        }

        /// <summary>
        /// EpicState stays Inactive, so the null state handler is never invoked.
        /// </summary>
        public override bool Execute()
        {
            if (mTaskState != RequestStatus.Created)
            {
                return false;
            }

            mTaskError = EpicError.FeatureUnavailableErr;
            Status = RequestStatus.Failed;
            return true;
        }
    }
}
