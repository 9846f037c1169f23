/*
 * Declares FluentValidation rules for the IVR request DTOs. Create and modify requests pass the
 * nested Ivr object on to IvrValidator. The other validators only require a name, a positive id or
 * a non-empty id list.
 */
using ServiceStack.FluentValidation;
using ServiceStack.FluentValidation.Validators;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceModel.Validators
{
    public class ModifyIvrTempValidator : AbstractValidator<ModifyIvrTemp>
    {
        public ModifyIvrTempValidator()
        {
            RuleFor(r => r.Ivr).NotNull().NotEmpty().SetValidator(new IvrValidator());
            // The Ivr != null guard means a missing Ivr is reported only by the rule above,
            // instead of throwing while Ivr.IvrTreeTemp is read. Each message attaches to the
            // validator just before it.
            When(r => r.Ivr != null, () => RuleFor(r => r.Ivr.IvrTreeTemp).NotNull().WithMessage("On modify 'IvrTreeTemp' can't be null").NotEmpty().WithMessage("On modify 'IvrTreeTemp' can't be empty"));
        }
    }
    
    public class CreateIvrValidator : AbstractValidator<CreateIvr>
    {
        public CreateIvrValidator()
        {
            RuleFor(r => r.Ivr).NotNull().NotEmpty().SetValidator(new IvrValidator());
        }
    }
    
    public class UpdateIvrIsEnabledPropertyValidator : AbstractValidator<ModifyIvrIsEnabled>
    {
        public UpdateIvrIsEnabledPropertyValidator()
        {
            RuleFor(r => r.Name).NotNull().NotEmpty();
        }
    }
    
    public class IvrRevertValidator : AbstractValidator<IvrRevert>
    {
        public IvrRevertValidator()
        {
            // Zero and negative ids fail GreaterThan(0).
            RuleFor(r => r.Id).NotNull().NotEmpty().GreaterThan(0);
        }
    }
    
    public class DeleteIvrsViaBodyValidator : AbstractValidator<DeleteIvrsViaBody>
    {
        public DeleteIvrsViaBodyValidator()
        {
            // WithMessage binds only to NotEmpty. A null IdList gets the default NotNull message,
            // and an empty list gets this text. The URL variant below repeats the rule.
            RuleFor(r => r.IdList).NotNull().NotEmpty().WithMessage("No Ivr ids passed for deletion");
        }
    }
    
    public class DeleteIvrsViaUrlValidator : AbstractValidator<DeleteIvrsViaUrl>
    {
        public DeleteIvrsViaUrlValidator()
        {
            RuleFor(r => r.IdList).NotNull().NotEmpty().WithMessage("No Ivr ids passed for deletion");
        }
    }
}
