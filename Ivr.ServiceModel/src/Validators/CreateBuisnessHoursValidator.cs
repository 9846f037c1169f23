/*
 * Rejects a request to create business hours when its list is null or empty, and otherwise runs
 * the business-hour entry validator on every item in the list.
 */
using System.Web;
using ServiceStack.FluentValidation;
using Ivr.Common;
using Ivr.ServiceModel.Validators;
using Ivr.ServiceModel.Operations;

namespace Ivr.ServiceModel.Validators
{
    public class CreateBuisnessHoursValidator : AbstractValidator<CreateBuisnessHours> 
    {
        public CreateBuisnessHoursValidator()
        {
            RuleFor(r => r.BuisnessHours)
                .NotNull()
                .NotEmpty()
                .SetCollectionValidator(new BuisnessHourValidator());
        }
    }
}
