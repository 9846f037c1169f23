/*
 * Serves GET /status/sipProxy/{id*}, which reports the proxy failover state of each SIP interface.
 * For each SipPlatform, filtered by interface Id with 0 meaning all, that has a ProxyHaManager,
 * the handler reports the interface name and Id, the current proxy, the check period and the proxy
 * table from GetProxiesSnapshot. Platforms without an HA manager are skipped. A missing manager or
 * zero platforms gives an empty list with metadata.
 */
using Ivr.Platform;
using Ivr.Platform.Sip;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Ivr.RestStatusApi
{
    //========================================================================
    class SipProxyStatusDto
    {
        [Metadata(FriendlyName = "SIP Interface Name", Description = "SIP Interface Name", IsDebug = false)]
        public String SipInterfaceName { get; set; }

        [Metadata(FriendlyName = "ID", Description = "SIP interface ID", IsDebug = false)]
        public long Id { get; set; }

        [Metadata(FriendlyName = "Current Proxy", Description = "Current Proxy", IsDebug = false)]
        public ProxyType CurrentProxy { get; set; }

        [Metadata(FriendlyName = "Check Period", Description = "Check Period", IsDebug = false)]
        public TimeSpan CheckPeriod { get; set; }

        [Metadata(FriendlyName = "Proxies table", Description = "Proxies table", IsDebug = false)]
        public Dictionary<ProxyType, ProxyInfo> Proxies { get; set; }

        private static Dictionary<string, MetadataAttribute> s_metadata;

        static SipProxyStatusDto()
        {
            s_metadata = RestStatusApiHelper.InitMetadata(MethodInfo.GetCurrentMethod().DeclaringType);
        }

        public static Dictionary<string, MetadataAttribute> Metadata
        {
            get
            {
                return s_metadata;
            }
        }
    }

    //========================================================================
    class GetProxyStatusResponse : IHasResponseStatus
    {
        public GetProxyStatusResponse()
        {
            // Created up front so the response always has a list, empty when nothing matched.
            Proxies = new List<SipProxyStatusDto>();
        }

        public ResponseStatus ResponseStatus { get; set; }
        public List<SipProxyStatusDto> Proxies { get; set; }
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }
    }

    [Route("/status/sipProxy/{id*}", "GET", 
           Summary = "Get SIP proxies status of all SIP interfaces. Optional id argument of SIP interface")]
    class GetProxyStatusRequest : IReturn<GetProxyStatusResponse>
    {
        /// <summary>
        /// Stays 0 when the id segment is omitted, which selects all interfaces.
        /// </summary>
        public long Id { get; set; }
    }

    //========================================================================
    class SipProxyService : Service
    {
        public GetProxyStatusResponse Get(GetProxyStatusRequest request)
        {
            Application app = this.TryResolve<Application>();
            var response = new GetProxyStatusResponse();
            response.Metadata = SipProxyStatusDto.Metadata;
            // Without a manager or any platform, the empty list is returned with only the
            // metadata.
            if (app.SipPlatformManager != null && app.SipPlatformManager.SipPlatformsCount > 0)
            {
                foreach (SipPlatform sp in app.SipPlatformManager.GetSipPlatforms())
                {
                    if (request.Id == 0 || request.Id == sp.SipInterfaceSettingAndCert.SipInterface.Id)
                    {
                        var haManager = sp.ProxyHaManager;
                        // Interfaces that have no HA manager are left out of the response.
                        if (haManager != null)
                        {
                            var proxyInfoStatus = new SipProxyStatusDto
                                {
                                    SipInterfaceName = sp.SipInterfaceSettingAndCert.SipInterface.Name,
                                    Id = sp.SipInterfaceSettingAndCert.SipInterface.Id,
                                    CurrentProxy = haManager.CurrentProxy,
                                    CheckPeriod = ProxyHaManager.ProxyCheckPeriod,
                                    Proxies = haManager.GetProxiesSnapshot()
                                };

                            response.Proxies.Add(proxyInfoStatus);
                        }
                    }
                }
            }
            return response;
        }
    }
}
