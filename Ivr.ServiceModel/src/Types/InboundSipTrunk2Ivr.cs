/*
 * Maps an inbound SIP trunk Uri to an IvrId as a table row. Uri is unique, so each Uri appears in
 * one row only.
 */
using ServiceStack.DataAnnotations;
using System.ComponentModel.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class InboundSipTrunk2Ivr
    {
        [AutoIncrement]
        public long Id { get; set; }

        [Index(Unique = true)]
        [Required]
        public string Uri { get; set; }

        /// <summary>
        /// Required but with no unique index, so several Uris may map to the same IvrId.
        /// </summary>
        [Required]
        public long IvrId { get; set; }

        #region New methods

        public bool EqualsIgnoreId(object obj)
        {
            var other = obj as InboundSipTrunk2Ivr;
            if (other == null)
            {
                return false;
            }

            // string.Compare here is case-sensitive and treats two null Uris as equal; IvrId
            // compares as a plain long.
            if (string.Compare(Uri, other.Uri) == 0 &&
                IvrId == other.IvrId)
            {
                return true;
            }

            return false;
        }

        public override bool Equals(object obj)
        {
            var other = obj as InboundSipTrunk2Ivr;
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

        #endregion
    }
}
