/*
 * Rejects a create-groups request whose list is null or empty, and otherwise checks each group
 * with the group validator for name, alert time and routing method.
 */
using System.Web;
using ServiceStack.FluentValidation;
using Ivr.Common;
using Ivr.ServiceModel.Validators;
using Ivr.ServiceModel.Operations;

namespace Ivr.ServiceModel.Validators
{
    public class CreateGroupsValidator : AbstractValidator<CreateGroups> 
    {
        public CreateGroupsValidator()
        {
            RuleFor(r => r.Groups)
                .NotNull()
                .NotEmpty()
                .SetCollectionValidator(new GroupValidator());
        }
    }
}
