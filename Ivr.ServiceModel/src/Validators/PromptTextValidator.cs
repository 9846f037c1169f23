/*
 * Accepts a TablePrompt only when its Type is PType.Text and its Text is non-null and non-empty.
 */
using ServiceStack.FluentValidation;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class PromptTextValidator : AbstractValidator<TablePrompt>
    {
        public PromptTextValidator()
        {
            RuleFor(x => x.Type).Equal(PType.Text);
            RuleFor(x => x.Text).NotNull().NotEmpty();
        }
    }
}
