/*
 * Checks a request that attaches groups to a queue: its list of group and priority pairs must be
 * present and non-empty, and each pair then goes through the entry validator defined first.
 */
using System.Web;
using ServiceStack.FluentValidation;
using Ivr.Common;
using Ivr.ServiceModel.Validators;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class GroupPriorityValidator : AbstractValidator<GroupIdAndPriority> 
    {
        public GroupPriorityValidator()
        {
            // A value of 0 or less fails GreaterThan(0), so both the group id and the priority
            // must be positive.
            RuleFor(r => r.GroupId)
                .NotNull()
                .NotEmpty()
                .GreaterThan(0);

            RuleFor(r => r.Priority)
                .NotNull()
                .NotEmpty()
                .GreaterThan(0);
        }
    }

    public class AddGroupsToQueueValidator : AbstractValidator<AddGroupsToQueue> 
    {
        public AddGroupsToQueueValidator()
        {
            RuleFor(r => r.GroupsIdsAndPriorities)
                .NotNull()
                .NotEmpty()
                .SetCollectionValidator(new GroupPriorityValidator());
        }
    }
}
