/*
 * Validates a business hour. A name is always required, and its data goes through
 * BuisnessHourDataValidator. The id must be above zero only when the Put rule set runs.
 */
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceModel.Validators
{
    public class BuisnessHourValidator : AbstractValidator<BuisnessHour>
    {
        public BuisnessHourValidator()
        {
            RuleSet(ApplyTo.Put, ()=>RuleFor(r => r.Id).GreaterThan(0L).WithMessage("Id is missing or not greater than 0"));
            RuleFor(r => r.Name).NotNull().NotEmpty();
            RuleFor(r => r.BuisnessHourData).SetValidator(new BuisnessHourDataValidator());
        }
    }
}
