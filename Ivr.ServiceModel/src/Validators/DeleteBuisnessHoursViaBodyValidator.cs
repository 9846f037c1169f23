/*
 * Requires the id list of a body-based business-hours delete to be present and non-empty; the
 * individual ids are not checked here.
 */
using System.Web;
using ServiceStack.FluentValidation;
using Ivr.Common;
using Ivr.ServiceModel.Validators;
using Ivr.ServiceModel.Operations;

namespace Ivr.ServiceModel.Validators
{
    public class DeleteBuisnessHoursViaBodyValidator : AbstractValidator<DeleteBuisnessHoursViaBody> 
    {
        public DeleteBuisnessHoursViaBodyValidator()
        {
            RuleFor(r => r.IdList)
                .NotNull()
                .NotEmpty();
        }
    }
}
