/*
 * Rejects a delete-by-body request whose IdList is null or empty; the individual ids are not
 * checked here.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class DeleteQueuesViaBodyValidator : AbstractValidator<DeleteQueuesViaBody>
    {
        public DeleteQueuesViaBodyValidator()
        {
            RuleFor(r => r.IdList).NotNull().NotEmpty();
        }
    }
}
