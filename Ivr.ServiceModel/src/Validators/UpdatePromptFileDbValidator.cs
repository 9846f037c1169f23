/*
 * Requires a non-empty Prompts collection and runs each prompt through two validators,
 * PromptValidator and then PromptFileValidator, which accepts only prompts whose Type is
 * PType.File.
 */
using ServiceStack.FluentValidation;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class UpdatePromptFileDbValidator : AbstractValidator<UpdatePromptFileDb>
    {
        public UpdatePromptFileDbValidator()
        {
            RuleFor(r => r.Prompts).NotNull().NotEmpty().SetCollectionValidator(new PromptValidator());
                                                        
            RuleFor(r => r.Prompts).NotNull().NotEmpty().SetCollectionValidator(new PromptFileValidator())
                                   .WithMessage("TYPE should be FILE");
        }
    }
}
