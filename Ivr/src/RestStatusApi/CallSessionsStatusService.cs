using Ivr.Platform;
using Microsoft.Rtc.Collaboration.AudioVideo;
using ServiceStack.Common;
using System;
using System.Collections.Generic;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Call session status service
    /// </summary>
    class CallSessionsStatusService : ServiceStack.ServiceInterface.Service
    {
        /// <summary>
        /// Handler for request with all statuses and details of session by URI and ID
        /// </summary>
        /// <param name="request">Request object</param>
        /// <returns>Response object</returns>
        public GetCallSessionStatusDtoResponse Get(GetCallSessionStatusDtoRequest request)
        {
            var response = new GetCallSessionStatusDtoResponse();
            response.Metadata = CallSessionStatusDto.Metadata;
            
            var ivrApp = TryResolve<Application>();
            bool foundEndpoint = false;

            // Only the Lync platform's endpoint manager is read. There is no SIP platform fallback
            // as in the counters service, so without it the list is empty.
            if (ivrApp.LyncPlatform.IvrEndpointMgr != null)
            {
                var endpoints = ivrApp.LyncPlatform.IvrEndpointMgr.GetCallReceiveEndpoints();
                foreach (CallReceiveEndpointBase endpoint in endpoints)
                {
                    if (string.IsNullOrEmpty(request.Endpoint) || request.Endpoint.Equals(endpoint.OwnerUri, StringComparison.OrdinalIgnoreCase))
                    {
                        // Call to rest api is case insensitive: Uppercasing is equal to lowercasing, so 'uppercase' is also accepted
                        foundEndpoint = true;
                        var scm = endpoint.IvrCallSessionManager;
                        // Call keys are listed first and each session is then looked up on its
                        // own. A call that ends between the two steps fails TryGetCallSession and
                        // is skipped.
                        IEnumerable<AudioVideoCall> calls = scm.GetCallKeys();

                        string sessionId = request.Id;
                        // Get session snapshot
                        foreach (AudioVideoCall call in calls)
                        {
                            // Get session status and detailed information
                            AvCallReceiveSession session;
                            if (scm.TryGetCallSession(call, out session))
                            {
                                // An empty Id selects every session of the matched endpoints. A
                                // given Id is compared ignoring case, and finding no match is not
                                // an error.
                                if (string.IsNullOrEmpty(sessionId) || session.Id.Equals(sessionId, StringComparison.OrdinalIgnoreCase))
                                {
                                    // Call to rest api is case insensitive: Uppercasing is equal to lowercasing, so 'uppercase' is also accepted
                                    response.CallSessionStatus.Add(session.TranslateTo<CallSessionStatusDto>());
                                }
                            }
                        }
                    }
                }
            }

            // Only an unknown endpoint gives a 400. An unknown session Id does not.
            if (!foundEndpoint && !string.IsNullOrEmpty(request.Endpoint))
            {
                throw new ServiceStack.Common.Web.HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(string.Format("Endpoint '{0}' not found", request.Endpoint)));
            }

            return response;
        }

    }
}
