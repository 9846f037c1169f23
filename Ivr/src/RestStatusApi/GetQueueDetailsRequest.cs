namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Get queue details. Optional arguments: name
    /// </summary>
    [ServiceStack.ServiceHost.Route("/status/queueDetails/{Name*}", "GET", Summary = "Get queue calls details. Optional argument: 'name'")]
    class GetQueueDetailsRequest : ServiceStack.ServiceHost.IReturn<GetQueueDetailsResponse>
    {
        /// <summary>
        /// Queue name, optional
        /// </summary>
        public string Name { get; set; }
    }
}
