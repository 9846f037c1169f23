/*
 * Rejects a create request whose SipInterfaces collection is null or empty, then runs
 * SipInterfaceValidator on each element of a non-empty one.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class CreateSipInterfacesValidator : AbstractValidator<CreateSipInterfaces>
    {
        public CreateSipInterfacesValidator()
        {
            RuleFor(SipInterface => SipInterface.SipInterfaces)
                .NotNull()
                .NotEmpty()
                .SetCollectionValidator(new SipInterfaceValidator());
        }
    }
}
