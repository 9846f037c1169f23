/*
 * Pairs a SIP interface with an X.509 certificate.
 */
using Ivr.ServiceModel.Types;
using System.Security.Cryptography.X509Certificates;

namespace Ivr.DbServices
{
    public class SipInterfaceAndCert
    {
        public SipInterface SipInterface { get; set; }
        public X509Certificate2 Certificate { get; set; }
    }
}
