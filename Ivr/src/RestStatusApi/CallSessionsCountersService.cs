/*
 * Serves the two call-session counter GET routes. Each handler stamps the response with its DTO's
 * static metadata, resolves the Application from the container and picks an endpoint manager,
 * preferring the Lync platform's and falling back to the first SIP platform's. Counters are copied
 * from an endpoint's call session manager into DTOs with ServiceStack's TranslateTo, which fills
 * same-named properties. The per-endpoint handler filters by an optional URI and answers 400 when
 * a named endpoint is absent.
 */
using Ivr.Platform;
using ServiceStack.Common;
using System;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Call sessions counters service
    /// </summary>
    class CallSessionsCountersService : ServiceStack.ServiceInterface.Service
    {
        /// <summary>
        /// Handler to process sum of call session counters requests
        /// </summary>
        /// <param name="request">Request object</param>
        /// <returns>Response object</returns>
        public GetAllCallSessionsCountersResponse Get(GetAllCallSessionCountersRequest request)
        {
            var response = new GetAllCallSessionsCountersResponse();
            response.Metadata = TotalCallSessionCountersDto.Metadata;

            // The SIP fallback runs only when the Lync manager is null; with neither manager, the
            // response carries metadata and a null counters object.
            var ivrApp = TryResolve<Application>();
            var endpointMgr = ivrApp.LyncPlatform.IvrEndpointMgr;
            if (endpointMgr == null)
            {
                if (ivrApp.SipPlatformManager.SipPlatformsCount > 0)
                {
                    endpointMgr = ivrApp.SipPlatformManager.GetSipPlatforms()[0].IvrEndpointMgr;
                }
            }

            if (endpointMgr != null)
            {
                var endpoints = endpointMgr.GetCallReceiveEndpoints();
                foreach (CallReceiveEndpointBase endpoint in endpoints)
                {
                    var callSessionMgr = endpoint.IvrCallSessionManager;

                    // Only the first endpoint yielded is mapped before the loop breaks, so an
                    // empty endpoint list leaves TotalCallSessionCounters null.
                    response.TotalCallSessionCounters = callSessionMgr.TranslateTo<TotalCallSessionCountersDto>();
                    break;
                }
            }

            return response;
        }

        /// <summary>
        /// Handler to process call session counters per endpoint requests
        /// </summary>
        /// <param name="request">Request object</param>
        /// <returns>Response object</returns>
        public GetEndpointCallSessionsCountersResponse Get(GetEndpointCallSessionCountersRequest request)
        {
            var response = new GetEndpointCallSessionsCountersResponse();
            response.Metadata = EndpointCallSessionCountersDto.Metadata;

            var ivrApp = TryResolve<Application>();
            bool foundEndpoint = false;

            var endpointMgr = ivrApp.LyncPlatform.IvrEndpointMgr;
            if (endpointMgr == null)
            {
                if (ivrApp.SipPlatformManager.SipPlatformsCount > 0)
                {
                    endpointMgr = ivrApp.SipPlatformManager.GetSipPlatforms()[0].IvrEndpointMgr;
                }
            }

            if (endpointMgr != null)
            {
                var endpoints = endpointMgr.GetCallReceiveEndpoints();
                foreach (CallReceiveEndpointBase endpoint in endpoints)
                {
                    // An empty Endpoint matches every endpoint; otherwise the comparison is
                    // ordinal and case-insensitive, so 'ABC' matches owner URI 'abc', and several
                    // endpoints with equal owner URIs would each add an entry.
                    if (string.IsNullOrEmpty(request.Endpoint) || request.Endpoint.Equals(endpoint.OwnerUri, StringComparison.OrdinalIgnoreCase))
                    {
                        // Call to rest api is case insensitive: Uppercasing is equal to lowercasing, so 'uppercase' is also accepted
                        foundEndpoint = true;
                        var callSessionMgr = endpoint.IvrCallSessionManager;

                        response.EndpointCallSessionCounters.Add(callSessionMgr.TranslateTo<EndpointCallSessionCountersDto>());
                    }
                }
            }

            // Also reached when no manager was found, so a named endpoint then yields 400 Bad
            // Request rather than an empty list.
            if (!foundEndpoint && !string.IsNullOrEmpty(request.Endpoint))
            {
                throw new ServiceStack.Common.Web.HttpError(System.Net.HttpStatusCode.BadRequest, new ArgumentException(string.Format("Endpoint '{0}' not found", request.Endpoint)));
            }

            return response;
        }
    }
}
