/*
 * Checks one proxy SIP trunk: the port must be positive and the name non-empty on every
 * validation, while the Id rule lives in a Put rule set.
 */
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class ProxySipTrunkValidator : AbstractValidator<ProxySipTrunk>
    {
        public ProxySipTrunkValidator()
        {
            // These rules run only when the Put rule set is selected, as ServiceStack does for PUT
            // requests; default validation skips the Id entirely.
            RuleSet(ApplyTo.Put, () =>
            {
                RuleFor(ProxySipTrunk => ProxySipTrunk.Id).NotNull().NotEmpty().GreaterThan(0)
                    .WithMessage("Id should be greater than 0");
            });

            RuleFor(ProxySipTrunk => ProxySipTrunk.ProxyPort).NotNull().GreaterThan(0)
                .WithMessage("ProxySipTrunk port should be greater than 0");

            RuleFor(ProxySipTrunk => ProxySipTrunk.Name).NotNull().NotEmpty()
                .WithMessage("ProxySipTrunk name cannot be neither null nor empty");
        }
    }
}
