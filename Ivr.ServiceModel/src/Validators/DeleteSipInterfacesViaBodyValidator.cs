/*
 * Rejects a body-based delete request unless IdList is present and holds at least one entry; the
 * individual ids are not checked.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class DeleteSipInterfacesViaBodyValidator : AbstractValidator<DeleteSipInterfacesViaBody>
    {
        public DeleteSipInterfacesViaBodyValidator()
        {
            RuleFor(SipInterface => SipInterface.IdList)
                .NotNull()
                .NotEmpty();
        }
    }
}
