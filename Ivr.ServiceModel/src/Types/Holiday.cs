namespace Ivr.ServiceModel.Types
{
    using System;
    using System.Collections.Generic;

    using ServiceStack.DataAnnotations;

    /// <summary>
    /// Defines the "Holidays" table, which holds all the Holidays of the IVR system,
    /// Enables separate definitions on different boundaries of time. Generally used as a work-around for WorkTime that needs more then a week at a time
    /// Each "Holiday" can hold multiple <see cref="HolidaysData"/> objects, each which represent a time segment (start-date, end-date) 
    /// and if this segment repeats itself yearly (<see cref="HolidaysData.IsRecurring"/>)
    /// The static data held within a <see cref="HolidaysData"/> objets,
    /// that are part of the "Holidays" table.
    /// </summary>
    public class Holiday
    {
        /// <summary>
        /// The Id of the Holiday, Auto-incremental (as needed) by ServiceStack.Ormlite
        /// </summary>
        [AutoIncrement]
        public long Id { get; set; }

        /// <summary>
        /// The name of the Holiday table instance
        /// </summary>
        [Index(Unique = true)]  
        public string Name { get; set; }

        /// <summary>
        /// The description of the Holiday table instance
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
        /// A link to additional table that holds data and holds multiple holidays-data in it <see cref="HolidaysData"/>
        /// </summary>
        public List<HolidaysData> HolidaysData { get; set; }

        /// <summary>
        /// Overrides the Holiday.Equals method and compares all the fields as the same
        /// <remarks>This method is used by the underlying ServiceStack.Ormlite mechanism to decide if the specific Holiday is identical to the on in the DB</remarks>
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current Holiday fields - returns true, otherwise false</returns>
        public override bool Equals(object obj)
        {
            var other = obj as Holiday;
            if (other == null)
            {
                return false;
            }

            // Content is compared first. The Id check then separates rows that hold the same data
            // under different Ids.
            return EqualsIgnoreId(other) && Id == other.Id;
        }

        /// <summary>
        /// Compares all the fields as the same except the Id field
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current Holiday fields (except the Id) - returns true, otherwise false</returns>
        public bool EqualsIgnoreId(object obj)
        {
            var other = obj as Holiday;
            if (other == null)
            {
                return false;
            }

            // Name is compared ordinally and must be set on this instance. Description must match
            // in case while the spares ignore case.
            if (Name.Equals(other.Name) &&
                string.Compare(Description, other.Description) == 0 &&
                LongSpare1 == other.LongSpare1 &&
                LongSpare2 == other.LongSpare2 &&
                string.Compare(StringSpare1, other.StringSpare1, true) == 0 &&
                string.Compare(StringSpare2, other.StringSpare2, true) == 0 &&
                string.Compare(StringSpare3, other.StringSpare3, true) == 0 &&
                EqualsHolidaysDataList(other))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Both lists must be non-null. Segments are compared by position, so two holidays with the
        /// same segments in a different order are unequal.
        /// </summary>
        private bool EqualsHolidaysDataList(Holiday other)
        {
            if (!other.HolidaysData.Count.Equals(HolidaysData.Count))
            {
                return false;
            }

            for (int i = 0; i < HolidaysData.Count; i++)
            {
                if (!HolidaysData[i].Equals(other.HolidaysData[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return (Id.GetHashCode() * 397) ^ (Name != null ? Name.GetHashCode() : 0);
            }
        }
    }

    /// <summary>
    /// Holds various data about the Holiday, but also holds a time segment in the form of "start-date" & "end-date" for which the holiday
    /// is considered to be in effect (as oppose to regular-work hours or off-work hours)
    /// </summary>
    public class HolidaysData
    {
        /// <summary>
        /// The name of the Holiday table instance
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// The description of the Holiday table instance
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// The start-date to when the holiday is active
        /// </summary>
        public DateTime StartDate { get; set; }

        /// <summary>
        /// The end time of the holiday
        /// </summary>
        public DateTime EndDate { get; set; }

        /// <summary>
        /// Is the holiday a recurring one. For example: April-15 (startDate) to Jun-12 (endDate) is the same holiday for all years.
        /// If this flag is on, the <see cref="StartDate"/> and <see cref="EndDate"/> should only have the relevant month/date of the 
        /// time segment that should be repeated (date alone, no year)
        /// </summary>
        public bool IsRecurring { get; set; }

        /// <summary>
        /// If true - the holiday is considered to be active
        /// </summary>
        public bool IsActivated { get; set; }

        /// <summary>
        /// Overrides the HolidaysData.Equals method and compares all the fields as the same
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current HolidaysData fields - returns true, otherwise false</returns>
        public override bool Equals(object obj)
        {
            var other = obj as HolidaysData;
            if (other == null)
            {
                return false;
            }

            // Name uses a culture-aware, case-sensitive comparison and Description an ordinal one,
            // and in both a null matches only null. The dates are compared by ticks through
            // DateTime.Equals, so DateTimeKind is ignored. The year always takes part even when
            // IsRecurring is set, so the same month and day stored under two different years make
            // the segments unequal.
            if (string.Compare(Name, other.Name) == 0 &&
                string.Compare(
                        Description,
                        other.Description,
                        StringComparison.Ordinal) == 0 &&
                StartDate.Equals(other.StartDate) &&
                EndDate.Equals(other.EndDate) &&
                IsRecurring.Equals(other.IsRecurring) &&
                IsActivated.Equals(other.IsActivated))
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = Description != null ? Description.GetHashCode() : 0;
                hash = (hash * 397) ^ StartDate.GetHashCode();
                hash = (hash * 397) ^ EndDate.GetHashCode();
                hash = (hash * 397) ^ IsRecurring.GetHashCode();
                hash = (hash * 397) ^ IsActivated.GetHashCode();
                return hash;
            }
        }
    }

}
