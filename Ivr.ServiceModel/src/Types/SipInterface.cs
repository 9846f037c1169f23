/*
 * Describes one SIP listening interface as an OrmLite row: a unique name, two listening IP
 * addresses, a unique port, IsSecure with CertThunbPrint, a media encryption mode and the ids of a
 * primary and a backup proxy. EqualsIgnoreId compares all non-Id fields in three stages, first the
 * names, then the listening settings, then the security and proxy settings. Equals also requires
 * the Id.
 */
using System.ComponentModel.DataAnnotations;
using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class SipInterface
    {
        [AutoIncrement]                    // Primary Key needed for OrmLite
        public long Id { get; set; }
        
        [Index(Unique = true)]
        [Required]
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public bool IsEnabled { get; set; }

        public string ListeningIpAddressA { get; set; }
        
        public string ListeningIpAddressB { get; set; }

        /// <summary>
        /// The port has its own unique index, so no two interfaces may share a port, whatever their
        /// addresses.
        /// </summary>
        [Index(Unique = true)]
        [Required]
        public int ListeningPort { get; set; }

        public bool IsSecure { get; set; }

        public string CertThunbPrint { get; set; }

        public EMediaEncryption MediaEncryption { get; set; }

        public long PrimaryProxyId { get; set; }

        public long BackupProxyId { get; set; }

  



        public bool EqualsIgnoreId(object obj)
        {
            var lhs = obj as SipInterface;
            if (lhs == null) return false;
            if ((string.Compare(Name, lhs.Name) == 0) &&
                (string.Compare(DisplayName, lhs.DisplayName) == 0))
            {
                // Listening addresses are compared case-sensitively, and a null address matches
                // only another null.
                if (IsEnabled.Equals(lhs.IsEnabled) &&
                    (string.Compare(ListeningIpAddressA, lhs.ListeningIpAddressA) == 0) && 
                    (string.Compare(ListeningIpAddressB, lhs.ListeningIpAddressB) == 0) &&
                    (ListeningPort == lhs.ListeningPort))
                {
                    // Last stage: the security flag, CertThunbPrint, the encryption enum and both
                    // proxy ids must all match before true is returned.
                    if (IsSecure.Equals(lhs.IsSecure) &&
                        (string.Compare(CertThunbPrint, lhs.CertThunbPrint) == 0) && (MediaEncryption == lhs.MediaEncryption) &&
                        (PrimaryProxyId == lhs.PrimaryProxyId) && (BackupProxyId == lhs.BackupProxyId))
                        return true;
                }
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            var lhs = obj as SipInterface;
            if (lhs == null) return false;
            return (EqualsIgnoreId(lhs)) && (Id == lhs.Id);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
