/*
 * Held in UserSessionModel.OnDemandPollingInformation; plain long values with no behavior.
 */
namespace AppStream.Api.Model
{
    public class PollingInformation
    {
        public long NextRetryIntervalInMillis { get; set; }
        public long ApproximateWaitTimeInSeconds { get; set; }
        public long TotalWaitTimeInSeconds { get; set; }
    }
}
