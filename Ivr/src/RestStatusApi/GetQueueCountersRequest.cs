namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Get queue counters per queue. Optional arguments: name
    /// </summary>
    [ServiceStack.ServiceHost.Route("/status/queueCounters/{Name*}", "GET", Summary = "Get all queue counters by queue. Optional argument: 'name'")]
    class GetQueueCountersRequest : ServiceStack.ServiceHost.IReturn<GetQueueCountersResponse>
    {
        /// <summary>
        /// Queue name, optional
        /// </summary>
        public string Name { get; set; }
    }
}
