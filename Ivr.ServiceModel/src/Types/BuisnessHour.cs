namespace Ivr.ServiceModel.Types
{
    using ServiceStack.DataAnnotations;

    /// <summary>
    /// Defines the "BuisnessHours" table, which holds the definition of various times of day
    /// The idea is to use "Buisness Hours" to determine which of the tabs actually holds time options.
    /// for example, for buisness hours, in regular time, but on a weekend/holidays the priority would be for off-hours for customer service...
    /// the static data is held within a <see cref="BuisnessHourData"/> class, and the rest can be helf in the "LongSpare" and "StringSpare" fields.
    /// </summary>
    public class BuisnessHour
    {
        /// <summary>
        /// The Id of the BuisnessHour, Auto-incremental (as needed) by ServiceStack.Ormlite
        /// </summary>
        [AutoIncrement]
        public long Id { get; set; }

        /// <summary>
        /// The name (unique) of the BuisnessHour
        /// </summary>
        [Index(Unique = true)]
        public string Name { get; set; }

        /// <summary>
        /// The description of the BuisnessHour
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// A free field for a "long" type of scalar
        /// </summary>
        public long? LongSpare1 { get; set; }

        /// <summary>
        /// A free field for a "long" type of scalar
        /// </summary>
        public long? LongSpare2 { get; set; }

        /// <summary>
        /// A free field for a "string" type of scalar
        /// </summary>
        public string StringSpare1 { get; set; }

        /// <summary>
        /// A free field for a "string" type of scalar
        /// </summary>
        public string StringSpare2 { get; set; }

        /// <summary>
        /// A free field for a "string" type of scalar
        /// </summary>
        public string StringSpare3 { get; set; }

        /// <summary>
        /// A link to data structure that has the time goals (and more) for the belonging tab
        /// </summary>
        public BuisnessHourData BuisnessHourData { get; set; }

        /// <summary>
        /// Compares all the fields as the same, except the Id field
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current BuisnessHour fields (except the Id) - returns true, otherwise false</returns>
        public bool EqualsIgnoreId(object obj)
        {
            // Returns false for a null or non-BuisnessHour argument.
            var other = obj as BuisnessHour;
            if (other == null)
            {
                return false;
            }

            // Name and BuisnessHourData are dereferenced directly, so both must be set on this
            // instance. Name is compared ordinally, and Description must match in case while the
            // spares ignore case. The week schedules go through BuisnessHourData.Equals, which is
            // false when the other schedule is null.
            if (Name.Equals(other.Name) &&
                string.Compare(Description, other.Description) == 0 &&
                LongSpare1 == other.LongSpare1 &&
                LongSpare2 == other.LongSpare2 &&
                string.Compare(StringSpare1, other.StringSpare1, true) == 0 &&
                string.Compare(StringSpare2, other.StringSpare2, true) == 0 &&
                string.Compare(StringSpare3, other.StringSpare3, true) == 0 &&
                BuisnessHourData.Equals(other.BuisnessHourData))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Overrides the BuisnessHour.Equals method and compares all the fields as the same, INCLUDING the Id field
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current BuisnessHour fields (including the Id) - returns true, otherwise false</returns>
        public override bool Equals(object obj)
        {
            var other = obj as BuisnessHour;
            if (other == null)
            {
                return false;
            }

            // Id is checked only after all content matches, so the same schedule stored under two
            // Ids is unequal.
            return EqualsIgnoreId(other) && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
