/*
 * Requires a non-empty list of proxy SIP trunks and checks each entry with ProxySipTrunkValidator,
 * so one bad trunk fails the whole request.
 */
using ServiceStack.FluentValidation;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class CreateProxySipTrunksValidator : AbstractValidator<CreateProxySipTrunks>
    {
        public CreateProxySipTrunksValidator()
        {
            RuleFor(ProxySipTrunk => ProxySipTrunk.ProxySipTrunks).NotNull().NotEmpty()
                .SetCollectionValidator(new ProxySipTrunkValidator()); 
        }
    }
}
