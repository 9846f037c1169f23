/*
 * Checks a CreatePromptFile request for a non-empty legal file name and a non-empty language.
 */
using ServiceStack.FluentValidation;
using Ivr.ServiceModel.Operations;

namespace Ivr.ServiceModel.Validators
{
    public class CreateFileValidator : AbstractValidator<CreatePromptFile>
    {
        public CreateFileValidator()
        {
            // The helper alone accepts an empty string, so NotEmpty is what rejects a blank name.
            RuleFor(r => r.Name).NotNull().NotEmpty()
                .Must(r => FileValidatorHelper.ValidFileName(r)).WithMessage("Illegal file name");                                    
            RuleFor(r => r.Language).NotNull().NotEmpty();
        }
    }
}
