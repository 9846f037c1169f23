/*
 * Checks the agent lists in add-to-group and update-group requests, running AgentPriorityValidator
 * on every entry.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class AddAgentsToGroupValidator : AbstractValidator<AddAgentsToGroup>
    {
        public AddAgentsToGroupValidator()
        {
            RuleFor(r => r.AgentsIdsAndPriorities).NotNull().NotEmpty()
                .SetCollectionValidator<AddAgentsToGroup, AgentIdAndPriority>(new AgentPriorityValidator());
        }
    }

    public class UpdateGroupWithAgentsValidator : AbstractValidator<UpdateGroupWithAgents>
    {
        public UpdateGroupWithAgentsValidator()
        {
            // Unlike the add request, an empty list passes here and only null is rejected.
            RuleFor(r => r.AgentsIdsAndPriorities).NotNull().SetCollectionValidator<UpdateGroupWithAgents, AgentIdAndPriority>(new AgentPriorityValidator());
        }
    }
}
