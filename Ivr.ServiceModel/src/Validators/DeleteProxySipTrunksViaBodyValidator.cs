/*
 * Rejects a delete request whose IdList is null or empty; the individual ids are not checked.
 */
using ServiceStack.FluentValidation;
using Ivr.ServiceModel.Operations;

namespace Ivr.ServiceModel.Validators
{
    public class DeleteProxySipTrunksViaBodyValidator : AbstractValidator<DeleteProxySipTrunksViaBody>
    {
        public DeleteProxySipTrunksViaBodyValidator()
        {
            RuleFor(ProxySipTrunk => ProxySipTrunk.IdList).NotNull().NotEmpty();
        }
    }
}
