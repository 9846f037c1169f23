/*
 * Validates inbound SIP trunk to IVR mappings and the create, modify and delete requests that
 * carry them. Create and modify requests require a non-empty list and run
 * InboundSipTrunk2IvrValidator on every element, so the per-mapping rules apply to each item in
 * the list. Delete requests only require a non-empty IdList, whether the ids come from the body or
 * the URL.
 */
using System;
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceModel.Validators
{
    public class InboundSipTrunk2IvrValidator : AbstractValidator<InboundSipTrunk2Ivr>
    {
        public InboundSipTrunk2IvrValidator()
        {
            // The Id check sits in the Put rule set, so it applies only when that rule set is
            // selected, as on an update; a new mapping may carry Id 0.
            RuleSet(ApplyTo.Put, IdRules);

            // The IvrId and Uri rules are outside any rule set and run on every validation of a
            // mapping, so an IvrId of 0 or -1 always fails.
            RuleFor(InboundSipTrunk2Ivr => InboundSipTrunk2Ivr.IvrId).GreaterThan(0).WithMessage("IvrId should be greater than 0");
            RuleFor(InboundSipTrunk2Ivr => InboundSipTrunk2Ivr.Uri).NotNull().NotEmpty().WithMessage("Uri is null or empty");
        }

        private void IdRules()
        {
            RuleFor(InboundSipTrunk2Ivr => InboundSipTrunk2Ivr.Id).GreaterThan(0).WithMessage("Id should be greater than 0");
        }
    }

    public class CreateInboundSipTrunks2IvrsValidator : AbstractValidator<CreateInboundSipTrunks2Ivrs>
    {
        public CreateInboundSipTrunks2IvrsValidator()
        {
            RuleFor(InboundSipTrunk2Ivr => InboundSipTrunk2Ivr.InboundSipTrunk2IvrList).NotNull().NotEmpty().SetCollectionValidator(new InboundSipTrunk2IvrValidator());
        }
    }

    public class ModifyInboundSipTrunks2IvrsValidator : AbstractValidator<ModifyInboundSipTrunks2Ivrs>
    {
        public ModifyInboundSipTrunks2IvrsValidator()
        {
            RuleFor(InboundSipTrunk2Ivr => InboundSipTrunk2Ivr.InboundSipTrunk2IvrList).NotNull().NotEmpty().SetCollectionValidator(new InboundSipTrunk2IvrValidator());
        }
    }

    public class DeleteInboundSipTrunk2IvrViaBodyValidator : AbstractValidator<DeleteInboundSipTrunk2IvrViaBody>
    {
        public DeleteInboundSipTrunk2IvrViaBodyValidator()
        {
            RuleFor(InboundSipTrunk2Ivr => InboundSipTrunk2Ivr.IdList).NotNull().NotEmpty();

        }
    }

    public class DeleteInboundSipTrunk2IvrViaUrlValidator : AbstractValidator<DeleteInboundSipTrunk2IvrViaUrl>
    {
        public DeleteInboundSipTrunk2IvrViaUrlValidator()
        {
            RuleFor(InboundSipTrunk2Ivr => InboundSipTrunk2Ivr.IdList).NotNull().NotEmpty();

        }
    }
}
