/*
 * Rejects a remove-agents-from-group request whose id list is null or empty; the ids themselves
 * are not checked.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class DeleteAgentsFromGroupValidator : AbstractValidator<DeleteAgentsFromGroup>
    {
        public DeleteAgentsFromGroupValidator()
        {
            RuleFor(r => r.AgentsIds).NotNull().NotEmpty();
        }
    }
}
