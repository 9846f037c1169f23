/*
 * Rejects holiday modify requests whose Holidays list is null or empty, and checks each entry with
 * HolidayValidator; delete-by-body requests must carry at least one id.
 */
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class ModifyHolidaysValidator : AbstractValidator<ModifyHolidays>
    {
        public ModifyHolidaysValidator()
        {
            RuleFor(r => r.Holidays).NotNull().NotEmpty().SetCollectionValidator(new HolidayValidator());
        }
    }

    public class DeleteHolidaysViaBodyValidator : AbstractValidator<DeleteHolidaysViaBody>
    {
        public DeleteHolidaysViaBodyValidator()
        {
            RuleFor(r => r.IdList).NotNull().NotEmpty();
        }
    }
}
