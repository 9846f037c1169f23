/*
 * Stores one SIP proxy trunk as an OrmLite row with an auto-increment Id, a unique Name and a
 * unique index on the derived AddressAndPort. EqualsIgnoreId compares content only, and Equals
 * also requires the Id, so two rows with the same settings but different ids are unequal under
 * Equals.
 */
using System.ComponentModel.DataAnnotations;
using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class ProxySipTrunk
    {
        [AutoIncrement]
        public long Id { get; set; }

        [Index(Unique = true)]
        public string AddressAndPort
        {
            get { return ProxyAddress + "/" + ProxyPort; }
        }

        [Required]
        [Index(Unique = true)]
        public string Name { get; set; }

        public string DisplayName { get; set; }

        [Required]
        public string ProxyAddress { get; set; }

        [Required]
        public int ProxyPort { get; set; }
        
        public string CheckUri { get; set; }


        public bool EqualsIgnoreId(object obj)
        {
            var lhs = obj as ProxySipTrunk;
            if (lhs == null) return false;
            // AddressAndPort is compared case-sensitively, so addresses that differ only in case
            // fail here even though the later ProxyAddress check ignores case.
            return 
                (string.Compare(AddressAndPort, lhs.AddressAndPort) == 0) &&
                (string.Compare(Name, lhs.Name) == 0) &&
                (string.Compare(DisplayName, lhs.DisplayName) == 0) &&
                (string.Compare(ProxyAddress, lhs.ProxyAddress, true) == 0) &&
                (string.Compare(CheckUri, lhs.CheckUri, true) == 0) &&
                (ProxyPort == lhs.ProxyPort);
        }

        public override bool Equals(object obj)
        {
            var lhs = obj as ProxySipTrunk;
            if (lhs == null) return false;
            return (EqualsIgnoreId(lhs)) && (Id == lhs.Id);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
    
}
