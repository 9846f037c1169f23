/*
 * Validates one group record, both on its own and for every item in the create and modify group
 * requests.
 */
using System.Web;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;
using Ivr.Common;
using Ivr.ServiceModel.Validators;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;

namespace Ivr.ServiceModel.Validators
{

    public class GroupValidator : AbstractValidator<TableGroup>
    {
        public GroupValidator()
        {
            // The id rules run only when the Put rule set is chosen, so a new group may come
            // without an id while an update needs one above 0.
            RuleSet(ApplyTo.Put, () =>
                RuleFor(r => r.Id)
                .NotEmpty()
                .WithMessage("Id is missing")
                .GreaterThan(0L)
                .WithMessage("Id should be greater than 0"));

            RuleFor(r => r.Name)
                .NotNull()
                .NotEmpty();
            
            // Alert time must lie between 10 and 3600 inclusive; for example 5 or 3601 fail, while
            // 10 and 3600 pass.
            RuleFor(x => x.AlertTime)
                .GreaterThanOrEqualTo(10)
                .LessThanOrEqualTo(3600);

            // Both the invalid value and the attendant method are turned away, each with its own
            // message.
            RuleFor(x => x.RoutingMethod)
                .NotEqual(RoutingMethod.invalid)
                .WithMessage("Please choose 'RoutingMethod'")
                .NotEqual(RoutingMethod.attendant)
                .WithMessage("Routing Method 'attendant' is not supported");
                
          }
      }
}
