/*
 * Validates workflow requests: each WorkFlow needs a non-empty Name and, under the Put rule set, a
 * positive Id, and its WorkFlowData is checked by WorkFlowDataValidator for QueueId and Language.
 * Create and modify requests require a non-empty WorkFlows list and validate every element; the
 * body-based delete only requires a non-empty IdList.
 */
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceModel.Validators
{
    public class WorkFlowValidator : AbstractValidator<WorkFlow>
    {
        public WorkFlowValidator()
        {
            RuleFor(r => r.Name)
                .NotNull()
                .NotEmpty();

            // SetValidator skips a null WorkFlowData, so a missing data block passes; only a
            // present one must carry QueueId and Language.
            RuleFor(r => r.WorkFlowData)
                .SetValidator(new WorkFlowDataValidator());

            RuleSet(ApplyTo.Put, () =>
            {
                // Unlike Name, Id is checked only in the Put rule set, so a request validated
                // without that rule set may leave Id at 0.
                RuleFor(r => r.Id)
                    .NotNull()
                    .NotEmpty()
                    .GreaterThan(0)
                    .WithMessage("Id is missing or not greater than 0");
            });
        }
    }

    public class WorkFlowDataValidator : AbstractValidator<WorkFlowData>
    {
        public WorkFlowDataValidator()
        {
            RuleFor(r => r.QueueId)
                .NotNull()
                .NotEmpty();

            RuleFor(r => r.Language)
                .NotNull()
                .NotEmpty();
        }
    }

    public class CreateWorkFlowsValidator : AbstractValidator<CreateWorkFlows>
    {
        public CreateWorkFlowsValidator()
        {
            RuleFor(r => r.WorkFlows)
                .NotNull()
                .NotEmpty()
                .SetCollectionValidator(new WorkFlowValidator());
        }
    }

    public class ModifyWorkFlowsValidator : AbstractValidator<ModifyWorkFlows>
    {
        public ModifyWorkFlowsValidator()
        {
            RuleFor(r => r.WorkFlows)
                .NotNull()
                .NotEmpty()
                .SetCollectionValidator(new WorkFlowValidator());
        }
    }

    public class DeleteWorkFlowsViaBodyValidator : AbstractValidator<DeleteWorkFlowsViaBody>
    {
        public DeleteWorkFlowsViaBodyValidator()
        {
            RuleFor(r => r.IdList)
                .NotNull()
                .NotEmpty();
        }
    }
}
