/*
 * Checks an UpdatePromptFile request for a non-empty Name and Language; unlike creation, the name
 * is not tested for illegal characters.
 */
using ServiceStack.FluentValidation;
using Ivr.ServiceModel.Operations;

namespace Ivr.ServiceModel.Validators
{
    public class UpdateFileValidator : AbstractValidator<UpdatePromptFile>
    {
        public UpdateFileValidator()
        {            
            RuleFor(r => r.Name).NotNull().NotEmpty();
            RuleFor(r => r.Language).NotNull().NotEmpty();
        }
    }
}
