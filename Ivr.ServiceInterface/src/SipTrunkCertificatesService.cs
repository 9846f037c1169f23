/*
 * ServiceStack endpoint and helper over the local machine's personal (My) certificate store. Get
 * copies each certificate's thumbprint, subject, issuer and validity dates into the response, and
 * GetCertByThambprint finds one certificate by thumbprint. Both read the store through
 * PersonalCertificates, which opens it read-only and closes it in every case.
 */
using System;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Ivr.ServiceModel.Operations;
using NLog;
using ServiceStack.Common.Web;

namespace Ivr.ServiceInterface
{
    /// <summary>
    /// Lists the computer's personal certificates, the ones a secure SIP interface can name by
    /// thumbprint.
    /// </summary>
    public class SipTrunkCertificatesService : ServiceStack.ServiceInterface.Service
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        public GetSipTrunkCertificatesResponse Get(GetSipTrunkCertificates request)
        {
            var response = new GetSipTrunkCertificatesResponse();
            try
            {
                foreach (var cert in PersonalCertificates())
                {
                    // The validity dates are sent as OLE Automation dates, which are doubles that
                    // count days from 30 December 1899.
                    response.Certificates.Add(new SipTrunkCertificate
                    {
                        ThumbPrint = cert.Thumbprint,
                        Subject = cert.Subject,
                        Issuer = cert.Issuer,
                        ValidFrom = cert.NotBefore.ToOADate(),
                        ValidTo = cert.NotAfter.ToOADate()
                    });
                }
            }
            catch (Exception e)
            {
                log.WarnException("error in GetSipTrunkCertificates", e);
                // Any failure is logged and returned as HTTP 400, with the original exception kept
                // as the inner exception.
                throw new HttpError(HttpStatusCode.BadRequest, new ArgumentException("error in GetSipTrunkCertificates", e));
            }
            return response;
        }

        /// <summary>
        /// The personal certificate with this thumbprint (case and spaces ignored), or null.
        /// </summary>
        public static X509Certificate2 GetCertByThambprint(string thumbprint)
        {
            // Spaces are stripped only from the input, and the comparison ignores case. For
            // example, "AB 12 CD" matches a stored "ab12cd".
            var wanted = thumbprint.Replace(" ", "");
            return PersonalCertificates().FirstOrDefault(c => string.Equals(c.Thumbprint, wanted, StringComparison.OrdinalIgnoreCase));
        }

        private static X509Certificate2[] PersonalCertificates()
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            try
            {
                store.Open(OpenFlags.ReadOnly);
                // The certificates are copied into an array before finally closes the store.
                return store.Certificates.Cast<X509Certificate2>().ToArray();
            }
            finally
            {
                store.Close();
            }
        }
    }
}
