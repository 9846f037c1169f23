namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Get total queue counters from all queues
    /// </summary>
    [ServiceStack.ServiceHost.Route("/status/queueTotalCounters", "GET", Summary = "Get sum of all queue counters from all queues")]
    class GetTotalQueueCountersRequest : ServiceStack.ServiceHost.IReturn<GetTotalQueueCountersResponse>
    {
    }
}
