/*
 * Models DNS SRV entries as table rows. Each DnsSrv is keyed by a computed Name/Target string and
 * compares its fields through EqualsIgnoreId, and Equals adds the key check. DnsSrvData is a
 * fieldless extra-data slot, and DnsSrvRecord carries the bare SRV values with no attributes or
 * equality members.
 */
using System.ComponentModel.DataAnnotations;

using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class DnsSrv
    {
        /// <summary>
        /// Computed from Name and Target on every read. For example, Name "svc" and Target "host1"
        /// give "svc/host1", and the unique index allows one row per name-target pair while Name
        /// and Target may each repeat on their own.
        /// </summary>
        [Index(Unique = true)]
        public string Id
        {
            get
            {
                return Name + @"/" + Target;
            }
        }

        [Required]
        [Index(Unique = false)]
        public string Name { get; set; }

        [Required]
        [Index(Unique = false)]
        public string Target { get; set; }
        
        [Required]
        public int Priority { get; set; }
        
        [Required]
        public int Weight { get; set; }
        
        [Required]
        public int Port { get; set; }

        public DnsSrvData ExtraData { get; set; }

        public bool EqualsIgnoreId(object obj)
        {
            var other = obj as DnsSrv;
            if (other == null)
            {
                return false;
            }

            // Name, Target and ExtraData have methods called on them directly, so they must be
            // non-null on this instance or a NullReferenceException is thrown; Priority, Weight
            // and Port compare by value.
            if (Name.Equals(other.Name) &&
                Target.Equals(other.Target) &&
                Priority.Equals(other.Priority) &&
                Weight.Equals(other.Weight) &&
                Port.Equals(other.Port) &&
                ExtraData.Equals(other.ExtraData))
            {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            var other = obj as DnsSrv;
            if (other == null)
            {
                return false;
            }

            return EqualsIgnoreId(other) && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class DnsSrvData
    {
        /// <summary>
        /// With no fields, any non-null DnsSrvData equals any other.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as DnsSrvData;
            if (other == null)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    public class DnsSrvRecord
    {
        public int Priority { get; set; }
        public int Weight { get; set; }
        public int Port { get; set; }
        public string Target { get; set; }
    }
}
