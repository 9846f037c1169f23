/*
 * Serves GET /status/sipIf/{id*}, which reports the state of SIP interfaces. For each SipPlatform
 * from the Application's SipPlatformManager, the handler checks the requested interface Id, where
 * 0 means all interfaces. It then reads the interface name, listening endpoint, transport,
 * certificate text and trusted domain names from that platform's CollaborationPlatform. Platforms
 * without a collaboration platform are skipped. A missing manager or zero platforms gives an empty
 * list that still carries the metadata.
 */
using Ivr.Platform;
using Ivr.Platform.Sip;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Signaling;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Ivr.RestStatusApi
{
    //========================================================================
    class SipInterfaceStatusDto
    {
        [Metadata(FriendlyName = "SIP Interface Name", Description = "SIP Interface Name", IsDebug = false)]
        public String SipInterfaceName { get; set; }

        [Metadata(FriendlyName = "Active listening IP endpoint", Description = "Active listening IP endpoint")]
        public String ActiveListeningIPEndpoint { get; set; }

        [Metadata(FriendlyName = "SIP Transport", Description = "SIP Transport")]
        public SipTransportType Transport { get; set; }

        [Metadata(FriendlyName = "Certificate details", Description = "Certificate details")]
        public String Certificate { get; set; }

        [Metadata(FriendlyName = "List of trusted domains", Description = "List of trusted domains")]
        public IEnumerable<string> TrustedDomains { get; set; }

        private static Dictionary<string, MetadataAttribute> s_metadata;

        static SipInterfaceStatusDto()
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
    class GetSipInterfaceStatusResponse : IHasResponseStatus
    {
        public GetSipInterfaceStatusResponse()
        {
            // Created up front so the response always has a list, empty when nothing matched.
            SipInterfaces = new List<SipInterfaceStatusDto>();
        }
        public ResponseStatus ResponseStatus { get; set; }
        public List<SipInterfaceStatusDto> SipInterfaces { get; set; }
        public Dictionary<string, MetadataAttribute> Metadata { get; set; }

    }

    /// <summary>
    /// The {id*} wildcard makes the id segment optional; when it is absent, Id keeps its default of
    /// 0.
    /// </summary>
    [Route("/status/sipIf/{id*}", "GET", 
           Summary = "Get SIP interfaces status. Optional id argument of SIP interface")]
    class GetSipInterfacesStatusRequest : IReturn<GetSipInterfaceStatusResponse>
    {
        public long Id { get; set; }
    }

    //========================================================================
    class SipInterfacesService : Service
    {
        public GetSipInterfaceStatusResponse Get(GetSipInterfacesStatusRequest request)
        {
            Application app = this.TryResolve<Application>();
            var response = new GetSipInterfaceStatusResponse();
            response.Metadata = SipInterfaceStatusDto.Metadata;
            if (app.SipPlatformManager != null && app.SipPlatformManager.SipPlatformsCount > 0)
            {
                foreach (SipPlatform sp in app.SipPlatformManager.GetSipPlatforms())
                {
                    // E.g. a request for id 3 returns only the platform whose interface Id is 3.
                    // An unknown id returns an empty list, not an error.
                    if (request.Id == 0 || request.Id == sp.SipInterfaceSettingAndCert.SipInterface.Id)
                    {
                        var collabPlatform = sp.CollaborationPlatform;
                        // Platforms whose collaboration platform is null are left out of the
                        // response.
                        if (collabPlatform != null)
                        {
                            var sipInterfaceStatus = new SipInterfaceStatusDto
                                {
                                    SipInterfaceName = sp.SipInterfaceSettingAndCert.SipInterface.Name,
                                    ActiveListeningIPEndpoint = collabPlatform.ActiveListeningIPEndpoint.ToString(),
                                    Transport = collabPlatform.Transport,
                                    Certificate = (sp.SipInterfaceSettingAndCert.Certificate != null ? sp.SipInterfaceSettingAndCert.Certificate.ToString() : null),
                                    TrustedDomains = collabPlatform.GetTrustedDomains().Select(d => d.DomainName)
                                };

                            if (sp.SipInterfaceSettingAndCert.Certificate != null)
                            {
                                sipInterfaceStatus.Certificate = sp.SipInterfaceSettingAndCert.Certificate.ToString();
                            }

                            response.SipInterfaces.Add(sipInterfaceStatus);
                        }
                    }
                }
            }
            return response;
        }
    }
}
