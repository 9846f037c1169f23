/*
 * Requires the group id list for removing groups from a queue to be present and non-empty; unlike
 * adding, no per-id or priority rule applies.
 */
using System.Web;
using ServiceStack.FluentValidation;
using Ivr.Common;
using Ivr.ServiceModel.Validators;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{
    public class DeleteGroupsFromQueueValidator : AbstractValidator<DeleteGroupsFromQueue> 
    {
        public DeleteGroupsFromQueueValidator()
        {
            RuleFor(r => r.GroupsIds)
                .NotNull()
                .NotEmpty();
        }
    }
}
