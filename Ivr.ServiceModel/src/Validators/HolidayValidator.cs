/*
 * Validates a holiday: a name is required, and its list of dated entries must pass a custom check
 * that walks the entries in order and stops at the first bad one.
 */
using System.Collections.Generic;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class  HolidayValidator : AbstractValidator<Holiday>
    {
        public HolidayValidator()
        {
            // Only under the Put rule set is the id checked, and it must exceed 0.
            RuleSet(ApplyTo.Put, () =>
                RuleFor(r => r.Id)
                .GreaterThan(0)
                .WithMessage("Id is missing or not greater than 0"));
            
            RuleFor(r => r.Name)
                .NotNull()
                .NotEmpty();
            
            RuleFor(r => r.HolidaysData)
                .Must(r => ValidateHolidayData(r))
                .WithMessage("HolidaysData rule violation, verify holiday names are not null or empty and unique. also see that (start, end) dates are make sense");
        }

        /// <summary>
        /// Returns false for a null or empty list, or when any entry has a start not before its
        /// end, an empty name, or a name already seen; two entries both named X fail on the second.
        /// </summary>
        private bool ValidateHolidayData(List<HolidaysData> holidaysData)
        {
            
            // Holds the names seen so far; Add returns false on a repeat, which is how duplicates
            // are caught, and matching is case-sensitive.
            HashSet<string> h = new HashSet<string>();

            if(holidaysData == null ||holidaysData.Count == 0)
                return false;

            foreach(var r in holidaysData) 
            		{ 
					// Equal start and end dates also fail, so each entry must span some time.
					if (r.StartDate >= r.EndDate) 
						return false; 
				      
				       if (string.IsNullOrEmpty(r.Name)) 
						return false;
                                  
				       if (!h.Add(r.Name))
						return false;
              }
            
            return true;
        }
    }
}
