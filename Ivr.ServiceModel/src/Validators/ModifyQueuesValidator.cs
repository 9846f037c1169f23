/*
 * Rejects a modify request whose Queues collection is null or empty, then checks each element with
 * QueueValidator.
 */
using Ivr.ServiceModel.Operations;
using ServiceStack.FluentValidation;

namespace Ivr.ServiceModel.Validators
{
    public class ModifyQueuesValidator : AbstractValidator<ModifyQueues>
    {
        public ModifyQueuesValidator()
        {
            RuleFor(r => r.Queues).NotNull().NotEmpty().SetCollectionValidator(new QueueValidator());
        }
    }
}
