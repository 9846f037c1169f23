/*
 * Requires an agent-to-group link to name an agent and a group and to carry a priority above zero.
 */
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class Agent2GroupValidator : AbstractValidator<Agent2Group>
    {
        public Agent2GroupValidator()
        {
            RuleFor(r => r.AgentId).NotNull().NotEmpty();
            RuleFor(r => r.GroupId).NotNull().NotEmpty();
            RuleFor(r => r.Priority).NotNull().NotEmpty().GreaterThan(0);
        }
    }
}
