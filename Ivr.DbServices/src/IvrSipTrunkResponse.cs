/*
 * Bundles the SIP interfaces, each with its certificate, and the proxy SIP trunks into one
 * response. Both lists start empty rather than null.
 */
using System.Collections.Generic;

namespace Ivr.DbServices
{
    public class IvrSipTrunkResponse
    {
        public List<SipInterfaceAndCert> SipInterfaces { get; set; }
        public List<ServiceModel.Types.ProxySipTrunk> ProxySipTrunks { get; set; }
        public IvrSipTrunkResponse()
        {
            ProxySipTrunks = new List<ServiceModel.Types.ProxySipTrunk>();
            SipInterfaces = new List<SipInterfaceAndCert>();
        }
    }
}
