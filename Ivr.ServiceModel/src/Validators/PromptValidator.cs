/*
 * Validates TablePrompt records and the requests that create or update prompt text, either as a
 * batch or as a single prompt. Batch requests run every element through both PromptValidator and
 * PromptTextValidator, so each element must satisfy both sets of rules. Single-prompt requests
 * check only their own top-level fields.
 */
using System;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceModel.Validators
{
    public class PromptValidator : AbstractValidator<TablePrompt>
    {
        public PromptValidator()
        {
                // Must carries the "Illegal file name" text. Null or empty names get the default
                // messages.
                RuleFor(r => r.Name).NotNull().NotEmpty().Must(r => FileValidatorHelper.ValidFileName(r)).WithMessage(
                    "Illegal file name");
            
            RuleFor(r => r.Language).NotNull().NotEmpty();
            
            // Rejects any prompt whose Type is PType.Invalid.
            RuleFor(r => r.Type).NotEqual(PType.Invalid);
            
            // Id must be greater than 0 only when the request is a PUT, matching the rule set in
            // MohValidator.
            RuleSet(ApplyTo.Put, () => RuleFor(r => r.Id).GreaterThan(0).WithMessage("Id is missing or not greater than 0"));
        }
    }
    
    public class CreatePromptTextValidator : AbstractValidator<CreatePromptText>
    {
        public CreatePromptTextValidator()
        {
            RuleFor(r => r.Prompts).NotNull().NotEmpty().SetCollectionValidator(new PromptValidator());
            // A second rule on the same list adds the PromptTextValidator checks for each element.
            // Both rules run and report their failures independently.
            RuleFor(r => r.Prompts).NotNull().NotEmpty().SetCollectionValidator(new PromptTextValidator());
        }
    }
    
    public class CreateSinglePromptTextValidator : AbstractValidator<CreateSinglePromptText>
    {
        public CreateSinglePromptTextValidator()
        {
            RuleFor(r => r.Name).NotNull().NotEmpty();
            
            RuleFor(r => r.Language).NotNull().NotEmpty();
            
        }
    }
    
    public class UpdateSinglePromptTextValidator : AbstractValidator<UpdateSinglePromptText>
    {
        public UpdateSinglePromptTextValidator()
        {
            // Only Id is checked, so Name and Language are not required on a single update.
            RuleFor(r => r.Id).GreaterThan(0).WithMessage("Id is missing or not greater than 0");;
        }
    }
    public class UpdatePromptTextValidator : AbstractValidator<UpdatePromptText>
    {
        public UpdatePromptTextValidator()
        {
            RuleFor(r => r.Prompts).NotNull().NotEmpty().SetCollectionValidator(new PromptValidator());
            // This message binds only to the collection validator, not to NotNull or NotEmpty.
            RuleFor(r => r.Prompts).NotNull().NotEmpty().SetCollectionValidator(new PromptTextValidator()).WithMessage("TYPE should be TEXT, and Text can't be empty");
        }
    }
}
