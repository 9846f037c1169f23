/*
 * Rejects a create-holidays request whose list is null or empty; each holiday in it must then pass
 * the holiday validator, including its dated entries.
 */
using System.Web;
using ServiceStack.FluentValidation;
using Ivr.Common;
using Ivr.ServiceModel.Validators;
using Ivr.ServiceModel.Operations;

namespace Ivr.ServiceModel.Validators
{
    public class CreateHolidaysValidator : AbstractValidator<CreateHolidays> 
    {
        public CreateHolidaysValidator()
        {
            RuleFor(r => r.Holidays)
                .NotNull()
                .NotEmpty()
                .SetCollectionValidator(new HolidayValidator());
        }
    }
}
