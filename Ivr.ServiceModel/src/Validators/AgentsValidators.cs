/*
 * Validates bulk agent requests. Create and modify need a non-empty agent list and run
 * AgentValidator on every element, and delete-by-body needs a non-empty id list.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class CreateAgentsValidator : AbstractValidator<CreateAgents>
    {
        public CreateAgentsValidator()
        {
            RuleFor(agent => agent.Agents).NotNull().NotEmpty().SetCollectionValidator(new AgentValidator());
        }
    }

    public class ModifyAgentsValidator : AbstractValidator<ModifyAgents>
    {
        public ModifyAgentsValidator()
        {
            RuleFor(agent => agent.Agents).NotNull().NotEmpty().SetCollectionValidator(new AgentValidator());
        }
    }

    public class DeleteAgentsViaBodyValidator : AbstractValidator<DeleteAgentsViaBody>
    {
        public DeleteAgentsViaBodyValidator()
        {
            // Only the list's presence and size are checked, not the ids inside it.
            RuleFor(agent => agent.IdList).NotNull().NotEmpty();
        }
    }
}
