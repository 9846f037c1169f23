/*
 * Validates IVR user endpoints and the requests that create, modify or delete them. Each
 * endpoint's rules are split by HTTP method rule set: a SIP URI is required under Post and a
 * positive Id under Put, with no rule outside either set. Create and modify requests require a
 * non-empty list and hand every element to IvrUserEndpointValidator, while both delete variants
 * only require a non-empty IdList.
 */
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceModel.Validators
{
    /// <summary>
    /// IvrUserEndpointValidator validator class.
    /// </summary>
    public class IvrUserEndpointValidator : AbstractValidator<IvrUserEndpoint>
    {
        public IvrUserEndpointValidator()
        {
            // Runs only when the Post rule set is selected, so an endpoint with a null or empty
            // SipUri fails on creation but passes a Put validation.
            RuleSet(ApplyTo.Post, () =>
            {
                RuleFor(r => r.SipUri).NotNull().NotEmpty(); // Endpoint User is the Sip Uri
            });

            RuleSet(ApplyTo.Put, () =>
            {
                // An Id of 0 or below fails, so an update must name a positive id.
                RuleFor(r => r.Id).GreaterThan(0).WithMessage("Id is missing or not greater than 0");
            });
        }
    }
    /// <summary>
    /// CreateIvrUserEndpoints custom validator class.
    /// </summary>
    public class CreateIvrUserEndpointValidator : AbstractValidator<CreateIvrUserEndpoints>
    {
        public CreateIvrUserEndpointValidator()
        {
            RuleFor(r => r.IvrUserEndpoints).NotNull().NotEmpty().SetCollectionValidator(new IvrUserEndpointValidator());
        }
    }
    /// <summary>
    /// ModifyIvrUserEndpoints custom validator class.
    /// </summary>
    public class ModifyIvrUserEndpointValidator : AbstractValidator<ModifyIvrUserEndpoints>
    {
        public ModifyIvrUserEndpointValidator()
        {
            RuleFor(r => r.IvrUserEndpoints).NotNull().NotEmpty().SetCollectionValidator(new IvrUserEndpointValidator());
        }
    }

    /// <summary>
    /// DeleteIvrUserEndpointsViaBody custom validator class.
    /// </summary>
    public class DeleteIvrUserEndpointValidator : AbstractValidator<DeleteIvrUserEndpointsViaBody>
    {
        public DeleteIvrUserEndpointValidator()
        {
            RuleFor(r => r.IdList).NotNull().NotEmpty();
        }
    }

    public class DeleteIvrUserEndpointViaUrlValidator : AbstractValidator<DeleteIvrUserEndpointsViaUrl>
    {
        public DeleteIvrUserEndpointViaUrlValidator()
        {
            RuleFor(r => r.IdList).NotNull().NotEmpty();
        }
    }
}
