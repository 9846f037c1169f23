/*
 * Accepts a TablePrompt only when its Type is PType.File; no other field is checked.
 */
using ServiceStack.FluentValidation;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class PromptFileValidator : AbstractValidator<TablePrompt>
    {
        public PromptFileValidator()
        {
            RuleFor(x => x.Type).Equal(PType.File);
        }
    }
}
