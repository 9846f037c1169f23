/*
 * Applies to each agent entry in a group request: the agent id and its priority must both be above
 * zero.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class AgentPriorityValidator : AbstractValidator<AgentIdAndPriority>
    {
        public AgentPriorityValidator()
        {
            RuleFor(r => r.AgentId).NotNull().NotEmpty().GreaterThan(0);
            RuleFor(r => r.Priority).NotNull().NotEmpty().GreaterThan(0);
        }
    }
}
