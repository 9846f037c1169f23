/*
 * Checks a queue update's group list with the entry validator, requiring positive ids and
 * priorities; unlike adding groups, an empty list passes because only null is rejected.
 */
using System.Web;
using ServiceStack.FluentValidation;
using Ivr.Common;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class UpdateQueueValidator : AbstractValidator<UpdateQueue> 
    {
        public UpdateQueueValidator()
        {
            RuleFor(r => r.GroupsIdsAndPriorities)
                .NotNull()
                .SetCollectionValidator(new GroupPriorityValidator());
        }
    }
}
