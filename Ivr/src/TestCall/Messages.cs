/*
 * Request types for the test-call endpoints. Each route's verb and path bind to one class, and
 * IReturn names the answer type the service sends back.
 */
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.Common;

namespace Ivr.TestCall
{
    /// <summary>
    /// The body names the IVR to call, an optional user to impersonate by SIP or tel URI, and a
    /// DTMF string that is passed on to the test call handler.
    /// </summary>
    [Route("/testCall/establish", "POST", Summary = "Create a test call, this call testing specific ivr scenario")]
    class EstablishTestCall : IReturn<EstablishTestCallAnswer>
    {
        public string IvrSipUri { get; set; }
        public string ImpersonateUserSipUri { get; set; }
        public string ImpersonateUserTelUri { get; set; }
        public string ImpersonateUserDisplayName { get; set; }
        public string DtmfString { get; set; }
    }

    [Route("/testCall/{SessionId}", "GET", Summary = "Get Specific test call details by SessionId")]
    class GetTestCallDetails : IReturn<GetTestCallDetailsAnswer>
    {
        public string SessionId { get; set; }
    }

    [Route("/testCall", "GET", Summary = "Get limited details about all tests in memory")]
    class GetAllTestCallsLimitedDetails : IReturn<GetAllTestCallsLimitedDetailsAnswer>
    {
    }
}
