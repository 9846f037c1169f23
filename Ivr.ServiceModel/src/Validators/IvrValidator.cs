using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceModel.Validators
{
    /// <summary>
    /// Ivr validator class.
    /// </summary>
    public class IvrValidator : AbstractValidator<TableIvr>
    {
        public IvrValidator()
        {
            // Name is required for every method.
            RuleFor(r => r.Name).NotNull().NotEmpty();
            RuleSet(ApplyTo.Put,
                () => { RuleFor(r => r.Id).GreaterThan(0).WithMessage("Id is missing or not greater than 0"); });
            // A new IVR starts without a tree and disabled.
            RuleSet(ApplyTo.Post, () =>
            {
                RuleFor(r => r.IvrTree).Must(q => q == null).WithMessage("IvrTree must be null in ivr creation");
                RuleFor(r => r.IsEnabled).Must(q => q == false).WithMessage("Field IsEnabled must equal to 'false' in ivr creation");
                
            });
        }
    }

    /// <summary>
    /// ModifyIvr custom validator class.
    /// </summary>
    public class ModifyIvrValidator : AbstractValidator<ModifyIvr>
    {
        public ModifyIvrValidator()
        {
            RuleFor(r => r.Ivr).NotNull().NotEmpty().SetValidator(new IvrValidator());
            
            // These two rules run on every ModifyIvr that carries an Ivr: the committed tree must be set and the
            // temporary tree cleared.
            When(r => r.Ivr != null, () =>
            {
                RuleFor(r => r.Ivr.IvrTreeTemp).Must(q => q == null).WithMessage("On commit set temp tree to null");
                RuleFor(r => r.Ivr.IvrTree).NotNull().NotEmpty();
            });

            
        }
    }
}
