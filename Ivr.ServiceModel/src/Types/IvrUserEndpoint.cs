using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class IvrUserEndpoint
    {
        /// <summary>
        /// The Id of the Endpoint, Auto-incremental (as needed) by ServiceStack.Ormlite
        /// </summary>
        [AutoIncrement]
        public long Id { get; set; }

        /// <summary>
        /// The SipUri of the Endpoint
        /// </summary>
        [Index(Unique = true)]
        public string SipUri { get; set; }

        /// <summary>
        /// The TelUri of the Endpoint
        /// </summary>
        [Index(Unique = true)]
        public string TelUri { get; set; }

        public string DisplayName { get; set; }
        public string PrimaryPool { get; set; }
        public string BackupPool { get; set; }

        public long? LongSpare1 { get; set; }

        public long? LongSpare2 { get; set; }

        public string StringSpare1 { get; set; }

        public string StringSpare2 { get; set; }

        public string StringSpare3 { get; set; }

        public IvrUserEndpointData IvrUserEndpointData { get; set; }

        /// <summary>
        /// Compares all the fields as the same, except the Id field
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current IvrUserEndpoint fields (except the Id) - returns true, otherwise false</returns>
        public bool EqualsIgnoreId(object obj)
        {
            var other = obj as IvrUserEndpoint;
            if (other == null)
            {
                return false;
            }

            // The URIs, DisplayName and both pool names must match in case, while the spares
            // ignore case. Two nulls are equal for each string and nullable spare, but null never
            // equals an empty string or zero.
            if (string.Compare(SipUri, other.SipUri) == 0 &&
                string.Compare(TelUri, other.TelUri) == 0 &&
                string.Compare(DisplayName, other.DisplayName) == 0 &&
                string.Compare(PrimaryPool, other.PrimaryPool) == 0 &&
                string.Compare(BackupPool, other.BackupPool) == 0 &&
                LongSpare1 == other.LongSpare1 &&
                LongSpare2 == other.LongSpare2 &&
                string.Compare(StringSpare1, other.StringSpare1, true) == 0 &&
                string.Compare(StringSpare2, other.StringSpare2, true) == 0 &&
                string.Compare(StringSpare3, other.StringSpare3, true) == 0 &&
                CompareData(other.IvrUserEndpointData))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Overrides the IvrUserEndpoint.Equals method and compares all the fields as the same, INCLUDING the Id field
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current IvrUserEndpoint fields (including the Id) - returns true, otherwise false</returns>
        public override bool Equals(object obj)
        {
            var other = obj as IvrUserEndpoint;
            if (other == null)
            {
                return false;
            }

            // Id is checked only after all content matches.
            return EqualsIgnoreId(other) && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Both null is equal. A null on only one side is unequal, since IvrUserEndpointData.Equals
        /// rejects a null argument and a null here falls through to false.
        /// </summary>
        private bool CompareData(IvrUserEndpointData other)
        {
            if (other == null && IvrUserEndpointData == null)
            {
                return true;
            }

            if (IvrUserEndpointData != null)
            {
                return IvrUserEndpointData.Equals(other);
            }

            return false;
        }
    }

    /// <summary>
    /// Placeholder because we don't have anything to hold ...
    /// </summary>
    public class IvrUserEndpointData
    {
        /// <summary>
        /// There are no fields, so any two non-null instances are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as IvrUserEndpointData;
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
}
