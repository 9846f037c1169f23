/*
 * Checks one group-to-queue link: both ids must be set and the priority must be positive.
 */
using System.Web;
using ServiceStack.FluentValidation;
using Ivr.Common;
using Ivr.ServiceModel.Validators;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class Group2QueueValidator : AbstractValidator<Group2Queue> 
    {
        public Group2QueueValidator()
        {
            // Unlike priority, the ids carry no GreaterThan rule, so only empty values are
            // rejected for them.
            RuleFor(r => r.GroupId)
                .NotNull()
                .NotEmpty();

            RuleFor(r => r.QueueId)
                .NotNull()
                .NotEmpty();

            RuleFor(r => r.Priority)
                .NotNull()
                .NotEmpty()
                .GreaterThan(0);
        }
    }
}
