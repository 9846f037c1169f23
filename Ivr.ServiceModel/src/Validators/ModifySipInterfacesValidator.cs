/*
 * Rejects a modify request whose SipInterfaces collection is null or empty, then runs
 * SipInterfaceValidator on each element of a non-empty one.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class ModifySipInterfacesValidator : AbstractValidator<ModifySipInterfaces>
    {
        public ModifySipInterfacesValidator()
        {
            RuleFor(SipInterface => SipInterface.SipInterfaces)
               .NotNull()
               .NotEmpty()
               .SetCollectionValidator(new SipInterfaceValidator());
        }
    }
}
