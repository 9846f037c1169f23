/*
 * Reports the system application endpoint over REST and, for debugging, starts its termination.
 * Both handlers go from the Application through LyncPlatform.IvrEndpointMgr and
 * GetSystemAppEndpoint to the UCMA ApplicationEndpoint returned by GetApplicationEndpoint. The GET
 * handler copies the endpoint's identity fields and state into ApplicationEndpointDetails and
 * accepts a missing link anywhere along that chain. The POST handler needs both objects. It starts
 * an asynchronous terminate whose completion is only logged.
 */
using System;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.Common.Web;
using ServiceStack.Common.Extensions;
using NLog;
using Ivr.Platform;
using Microsoft.Rtc.Collaboration;


namespace Ivr.RestStatusApi
{
    // =====================
    // common objects
    // =====================
    class ApplicationEndpointDetails
    {
        /// <summary>
        /// Filled from the endpoint's OwnerUri.
        /// </summary>
        public string SipUri { get; set; }
        /// <summary>
        /// Filled from the endpoint's OwnerPhoneUri.
        /// </summary>
        public string TelUri { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// Holds the state enum member's name from ToString, not its number, so clients receive
        /// readable text.
        /// </summary>
        public string State { get; set; }
        public string PhoneContext { get; set; }
    }
    
    // =====================
    // Get 
    // =====================
    [Route("/status/appEndpoint", "GET", Summary = "Returns the system application endpoint")]
    class GetApplicationEndpoint : IReturn<ApplicationEndpointResponse>
    {
    }

    /// <summary>
    /// When no endpoint is available, ApplicationEndpointDetails stays null and ResponseStatus is
    /// not set, so clients must test for null rather than for an error.
    /// </summary>
    class ApplicationEndpointResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public ApplicationEndpointDetails ApplicationEndpointDetails { get; set; }
    }

    // =====================
    // Terminate 
    // =====================
    [Route("/status/appEndpoint/terminate", "POST", Summary = "Terminates the system application endpoint (for debug only)")]
    class TerminateApplicationEndpoint : IReturn<TerminateApplicationEndpointResponse>
    {
    }

    class TerminateApplicationEndpointResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
    }


    class ApplicationEndpointService : ServiceStack.ServiceInterface.Service
    {
        /// <summary>
        /// Records failures of the terminate call, including those raised in the completion
        /// callback, which has no caller to report them to.
        /// </summary>
        static Logger log = LogManager.GetCurrentClassLogger();

        public ApplicationEndpointResponse Get(GetApplicationEndpoint request)
        {
            ApplicationEndpointResponse response = new ApplicationEndpointResponse();
            var app = TryResolve<Application>();
            // An endpoint missing at either level gives a success response with null
            // ApplicationEndpointDetails.
            var endpointMgr = app.LyncPlatform.IvrEndpointMgr;
            var ivrAppEndpoint = endpointMgr == null ? null : endpointMgr.GetSystemAppEndpoint();
            if (ivrAppEndpoint != null)
            {
                var appEndpoint = ivrAppEndpoint.GetApplicationEndpoint();
                if (appEndpoint != null)
                {
                    // A snapshot of the endpoint at request time. Later state changes are not
                    // reflected in this response.
                    response.ApplicationEndpointDetails = new ApplicationEndpointDetails()
                    {
                        SipUri = appEndpoint.OwnerUri,
                        TelUri = appEndpoint.OwnerPhoneUri,
                        DisplayName = appEndpoint.OwnerDisplayName,
                        State = appEndpoint.State.ToString(),
                        PhoneContext = appEndpoint.PhoneContext
                    };
                }
            }
            return response;
        }

        /// <summary>
        /// Only starts termination. The response returns before the endpoint has finished
        /// terminating, so success here does not mean it has stopped.
        /// </summary>
        public TerminateApplicationEndpointResponse Post(TerminateApplicationEndpoint request)
        {
            var app = TryResolve<Application>();
            var ivrAppEndpoint = app.LyncPlatform.IvrEndpointMgr.GetSystemAppEndpoint();
            if (ivrAppEndpoint != null)
            {
                var appEndpoint = ivrAppEndpoint.GetApplicationEndpoint();
                if (appEndpoint != null)
                {
                    try
                    {
                        // The callback captures appEndpoint from the enclosing scope, so the state
                        // argument is passed as null. The callback may run after this method has
                        // already returned.
                        appEndpoint.BeginTerminate(
                            delegate(IAsyncResult ar)
                            {
                                try
                                {
                                    // EndTerminate completes the asynchronous operation and raises
                                    // any error from it. Here such errors are only logged, because
                                    // no request is waiting.
                                    appEndpoint.EndTerminate(ar);
                                }
                                catch (Exception ex)
                                {
                                    log.ErrorException("Error appEndpoint.EndTerminate", ex);
                                    // nothing more to do...
                                }
                            }    
                            , null
                        );
                    }
                    catch (Exception ex)
                    {
                        // Only errors thrown synchronously by BeginTerminate reach this catch.
                        // Failures during the termination itself surface in the callback's catch.
                        log.ErrorException("Error appEndpoint.BeginTerminate", ex);
                        throw;  // caught by ServiceStack and should return an error status code...
                    }
                }
                else
                {
                    // Unlike GET, a missing endpoint is an error here.
                    throw new ArgumentNullException("appEndpoint");
                }
            }
            else
            {
                // Passed to ServiceStack in the same way as the rethrow above, so the client gets
                // an error instead of a success.
                throw new ArgumentNullException("ivrAppEndpoint");
            }
            // A new, empty response, reached only after termination has been started.
            return new TerminateApplicationEndpointResponse();
        }
    }
}
