/*
 * Answers the IVR endpoints status GET by walking the Lync platform's call receive endpoints. For
 * each one, the underlying platform endpoint and the wrapper's connection data (server, port,
 * retries, last error, presence roles) are flattened into one status DTO. Only the Lync endpoint
 * manager is consulted; SIP platforms are not read here.
 */
using Ivr.Platform;
using Ivr.Platform.Lync;
using Microsoft.Rtc.Collaboration.Presence;
using NLog;
using System;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// IVR endpoints status service
    /// </summary>
    class IvrEndpointsStatusService : ServiceStack.ServiceInterface.Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Handler for get request for endpoints status
        /// </summary>
        /// <param name="request">Request object</param>
        /// <returns>Response object</returns>
        public GetAllIvrEndpointsStatusResponse Get(GetAllIvrEndpointsStatus request)
        {
            var response = new GetAllIvrEndpointsStatusResponse();
            response.Metadata = IvrEndpointsStatusDto.Metadata;

            // Get SIP endpoint slots dictionary
            var ivrApp = TryResolve<Application>();
            // With no Lync manager, or a null endpoint collection, the response holds only
            // metadata and an empty list.
            if (ivrApp.LyncPlatform.IvrEndpointMgr != null)
            {
                var endpoints = ivrApp.LyncPlatform.IvrEndpointMgr.GetCallReceiveEndpoints();
                if (endpoints != null)
                {
                    foreach (CallReceiveEndpointBase crEndpoint in endpoints)
                    {
                        // Every endpoint must be a LyncCallReceiveEndpoint; any other type throws
                        // InvalidCastException, so the request fails as a whole and no partial
                        // list is returned.
                        LyncCallReceiveEndpoint lyncEp = crEndpoint as LyncCallReceiveEndpoint;
                        if (lyncEp != null)
                        {
                            // Get endpoint                            
                            var ep = lyncEp.GetEndpoint();
                            // Endpoints whose inner platform endpoint is null are skipped without
                            // error.
                            if (ep != null)
                            {
                                // State and presence values are sent as enum names via ToString;
                                // LopState reads CurrentState through a PublishSubscribeSession
                                // cast of the local owner presence.
                                response.IvrEndpoints.Add(new IvrEndpointsStatusDto()
                                {
                                    SipUri = ep.OwnerUri,
                                    TelUri = ep.OwnerPhoneUri,
                                    DisplayName = ep.OwnerDisplayName,
                                    State = ep.State.ToString(),
                                    LastError = lyncEp.LastError,
                                    Retries = lyncEp.Retries,
                                    Server = lyncEp.CurrentServer,
                                    ServerPort = lyncEp.CurrentPort,
                                    UserServicesState = lyncEp.UserServiceState.ToString(),
                                    IsPrimary = lyncEp.IsConnectedToPrimary,
                                    LopState = ((PublishSubscribeSession)ep.LocalOwnerPresence).CurrentState.ToString(),
                                    IsPresenceManager = lyncEp.IsPresenceManager,
                                });
                            }
                        }
                        else
                        {
                            throw new InvalidCastException("Unexpected endpoint type");
                        }
                    }
                }
            }

            return response;
        }
    }
}
