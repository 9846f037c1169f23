/*
 * Requires the id list of a body-based group delete to be present and non-empty, leaving the id
 * values themselves unchecked.
 */
using System.Web;
using ServiceStack.FluentValidation;
using Ivr.Common;
using Ivr.ServiceModel.Validators;
using Ivr.ServiceModel.Operations;

namespace Ivr.ServiceModel.Validators
{
    public class DeleteGroupsViaBodyValidator : AbstractValidator<DeleteGroupsViaBody> 
    {
        public DeleteGroupsViaBodyValidator()
        {
            RuleFor(r => r.IdList)
                .NotNull()
                .NotEmpty();
        }
    }
}
