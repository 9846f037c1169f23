using System;
using System.Collections.Generic;

namespace Ivr.ServiceModel.Types
{
    /// <summary>
    /// This data structure holds the time goals (and more) for the belonging tab
    /// </summary>
    public class BuisnessHourData
    {
        /// <summary>
        /// The data holds a Dictionary for which each element has a work day of the week,
        /// and the time interval for which this work day will hold true
        /// <remarks>To work with intervals, look at the <see cref="DayWorkHours"/> and <see cref="Interval"/></remarks>
        /// </summary>
        public Dictionary<DayOfWeek, DayWorkHours> Week { get; set; }

        /// <summary>
        /// Starts with an empty week sized for the seven DayOfWeek values. A day with no entry
        /// simply has nothing to compare.
        /// </summary>
        public BuisnessHourData()
        {
            Week = new Dictionary<DayOfWeek, DayWorkHours>(7);
        }

        /// <summary>
        /// Overrides the BuisnessHourData.Equals method and compares all the elements as the same
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the elements are the same as the current BuisnessHour fields - returns true, otherwise false</returns>
        public override bool Equals(object obj)
        {
             var other = obj as BuisnessHourData;
            if (other == null)
            {
                return false;
            }

            return CompareData(other);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        private bool CompareData(BuisnessHourData other)
        {
            if (other == null)
            {
                return false;
            }

            // Equal counts, plus every day of other being found here, mean both dictionaries hold
            // the same set of days regardless of insertion order. For example, {Monday, Tuesday}
            // against {Monday, Wednesday} passes the count check but fails on Wednesday.
            if (Week.Count != other.Week.Count)
            {
                return false;
            }

            foreach (var dayWork in other.Week)
            {
                DayWorkHours d;
                if (Week.TryGetValue(dayWork.Key, out d))
                {
                    // Each day's hours must then match interval by interval.
                    if (!dayWork.Value.Equals(d))
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// A data structure that holds for each work-day the intervals in which it is available for work
    /// if the day is NOT a work day, there is no meaning to the intervals list
    /// </summary>
    public class DayWorkHours
    {
        /// <summary>
        /// The intervals in which the day is in work-hours.
        /// if there are two intervals that overlap - the one with the smaller start hour will be used
        /// </summary>
        public List<Interval> intervals { get; set; }

        /// <summary>
        /// If true - the day of the week is a regular-work day.
        /// If false - it is an off-hour day, and the existance of a non-empty "intervals" field is meaningless
        /// </summary>
        public bool IsEnabled { get; set; }
        
        /// <summary>
        /// Starts with an empty list so Count can be read on a new instance.
        /// </summary>
        public DayWorkHours()
        {
            intervals = new List<Interval>();
        }

        public override bool Equals(object obj)
        {
            var other = obj as DayWorkHours;

            if (other == null)
            {
                return false;
            }

            // Intervals are compared by position, so the same intervals in another order are
            // unequal: [9:00-12:00, 13:00-17:00] differs from [13:00-17:00, 9:00-12:00].
            if (IsEnabled != other.IsEnabled || intervals.Count != other.intervals.Count)
            {
                return false;
            }

            for (int i = 0; i < intervals.Count; i++)
            {
                if (!intervals[i].Equals(other.intervals[i]))
                {
                    return false;
                }
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A structure that holds a time slot for which the current day will be of a work type
    /// </summary>
    public class Interval
    {
        /// <summary>
        /// The hour in which this interval should start
        /// </summary>
        public int StartHour { get; set; }

        /// <summary>
        /// The minute in which this interval should start
        /// </summary>
        public int StartMinute { get; set; }

        /// <summary>
        /// The ending hour of the interval
        /// </summary>
        public int EndHour { get; set; }

        /// <summary>
        /// The ending minute of the interval
        /// </summary>
        public int EndMinute { get; set; }

        /// <summary>
        /// Overrides the Interval.Equals method and compares all the fields as the same
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current Interval fields - returns true, otherwise false</returns>
        public override bool Equals(object obj)
        {
            var other = obj as Interval;
            if (other == null)
            {
                return false;
            }

            // All four parts must match exactly with no normalising, so 9:60 and 10:00 count as
            // different.
            if (StartHour.Equals(other.StartHour) &&
                EndHour.Equals(other.EndHour) &&
                StartMinute.Equals(other.StartMinute) &&
                EndMinute.Equals(other.EndMinute))
            {
                return true;
            }

            return false;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
