/*
 * Response returned when a test call is established, carrying the response status and the IVR
 * session id.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.TestCall
{
    class EstablishTestCallAnswer : IHasResponseStatus, INoChangeDb
    {
        public ResponseStatus ResponseStatus { get; set; }
        public string SessionId { get; set; }
	}
}
