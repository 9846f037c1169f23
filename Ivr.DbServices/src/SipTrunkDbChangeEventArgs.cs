/*
 * Carries event data for a SIP trunk database change: the kind of change, plus change sets for SIP
 * interfaces with certificates and for proxy trunks. Both change sets are created at construction
 * rather than left null.
 */
using System;

namespace Ivr.DbServices
{
    public class SipTrunkDbChangeEventArgs : EventArgs
    {
        public Ivr.ServiceInterface.EChangeType SipTrunkChangeType { get; set; }
        public  Ivr.ServiceInterface.ChangingData<SipInterfaceAndCert> SipInterfaces { get; set; }
        public Ivr.ServiceInterface.ChangingData<ServiceModel.Types.ProxySipTrunk> ProxySipTrunks { get; set; }
        public SipTrunkDbChangeEventArgs()
        {
            ProxySipTrunks = new ServiceInterface.ChangingData<ServiceModel.Types.ProxySipTrunk>();
            SipInterfaces = new ServiceInterface.ChangingData<SipInterfaceAndCert>();
        }
    }
}
