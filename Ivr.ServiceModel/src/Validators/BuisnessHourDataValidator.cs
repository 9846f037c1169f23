/*
 * Checks business-hour data day by day. For each weekday entry, the intervals must have hours from
 * 0 to 23 and minutes from 0 to 59. Within a day, each interval must run forward and start after
 * the previous one ends.
 */
using System.Collections.Generic;
using System;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class BuisnessHourDataValidator : AbstractValidator<BuisnessHourData>
    {
        public BuisnessHourDataValidator()
        {
            RuleFor(r => r.Week).SetCollectionValidator(new DayValidator());
        }
    }

    public class IntervalValidator : AbstractValidator<Interval>
    {
        public IntervalValidator()
        {
            RuleFor(r => r.StartHour).InclusiveBetween(0, 23);
            RuleFor(r => r.EndHour).InclusiveBetween(0, 23);
            RuleFor(r => r.StartMinute).InclusiveBetween(0, 59);
            RuleFor(r => r.EndMinute).InclusiveBetween(0, 59);
        }
    }

    public class DayValidator : AbstractValidator<KeyValuePair<DayOfWeek, DayWorkHours>>
    {
        public DayValidator()
        {
            RuleFor(r => r.Value.intervals).SetCollectionValidator(new IntervalValidator());
            RuleFor(r => r.Value.intervals).Must(ValidDay);
        }

        /// <summary>
        /// Walks the intervals in list order and keeps the previous end time; it starts at -1:-1,
        /// so the first interval is never compared.
        /// </summary>
        private bool ValidDay(List<Interval> intervals)
        {
            int endHour = -1;
            int endMinute = -1;
            foreach (Interval interval in intervals)
            {
                if (interval.StartHour > interval.EndHour)
                    return false;
                // An interval with no length, such as 10:30-10:30, is rejected.
                if (interval.StartHour == interval.EndHour && interval.StartMinute >= interval.EndMinute)
                    return false;
                if (interval.StartHour < endHour)
                    return false;
                // A start equal to the previous end counts as overlap: after 09:00-12:00, a next
                // start of 12:00 fails while 12:01 passes.
                if (interval.StartHour == endHour && interval.StartMinute <= endMinute)
                    return false;
                endMinute = interval.EndMinute;
                endHour = interval.EndHour;
            }
            return true;
        }
    }

}
