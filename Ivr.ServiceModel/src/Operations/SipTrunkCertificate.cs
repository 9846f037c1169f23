/*
 * Serves certificate listings through GET /sipTrunkCertificates. The empty request maps to a
 * response holding one SipTrunkCertificate entry per certificate, each with thumbprint, subject,
 * issuer and validity bounds.
 */
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;

namespace Ivr.ServiceModel.Operations
{
    public class GetSipTrunkCertificatesResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public List<SipTrunkCertificate> Certificates { get; set; }

        public GetSipTrunkCertificatesResponse()
        {
            // Starts empty, so a reply with no certificates serializes as [] rather than null.
            Certificates = new List<SipTrunkCertificate>();
        }
    }

    public class SipTrunkCertificate
    {
        public string ThumbPrint { get; set; }
        public string Subject { get; set; }
        public string Issuer { get; set; }
        /// <summary>
        /// Validity bounds are doubles rather than DateTime, so clients must convert them
        /// themselves.
        /// </summary>
        public double ValidFrom { get; set; }
        public double ValidTo { get; set; }
    }

    [Route("/sipTrunkCertificates", "GET", Summary = "Get all current computer personal certificates")]
    public class GetSipTrunkCertificates : IReturn<GetSipTrunkCertificatesResponse>
    {
    }
}
