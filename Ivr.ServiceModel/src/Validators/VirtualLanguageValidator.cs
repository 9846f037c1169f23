/*
 * Validates virtual-language requests: create and modify require a non-empty list and run
 * VirtualLanguageValidator on each item, while both delete forms only require a non-empty IdList.
 * The single per-item rule concerns Id and sits in the Put rule set, so outside that set an item
 * passes whatever its contents.
 */
using Ivr.ServiceModel.Operations;
using Ivr.ServiceModel.Types;
using ServiceStack.FluentValidation;
using ServiceStack.ServiceInterface;

namespace Ivr.ServiceModel.Validators
{
    public class VirtualLanguageValidator : AbstractValidator<VirtualLanguage>
    {
        public VirtualLanguageValidator()
        {
            RuleSet(ApplyTo.Put, () =>
            {
                // NotEmpty rejects a default value such as 0, and the custom message attaches only
                // to GreaterThan.
                RuleFor(virtualLanguage => virtualLanguage.Id)
                .NotNull()
                .NotEmpty()
                .GreaterThan(0)
                .WithMessage("Id should be greater than 0");
            });
        }
    }

    public class CreateVirtualLanguagesValidator : AbstractValidator<CreateVirtualLanguages>
    {
        public CreateVirtualLanguagesValidator()
        {
            RuleFor(virtualLanguage => virtualLanguage.VirtualLanguages)
                .NotNull()
                .NotEmpty()
                .SetCollectionValidator(new VirtualLanguageValidator());
        }
    }

    public class ModifyVirtualLanguagesValidator : AbstractValidator<ModifyVirtualLanguages>
    {
        public ModifyVirtualLanguagesValidator()
        {
            RuleFor(virtualLanguage => virtualLanguage.VirtualLanguages)
                .NotNull()
                .NotEmpty()
                .SetCollectionValidator(new VirtualLanguageValidator());
        }
    }

    public class DeleteVirtualLanguagesViaBodyValidator : AbstractValidator<DeleteVirtualLanguagesViaBody>
    {
        public DeleteVirtualLanguagesViaBodyValidator()
        {
            // Only presence and non-emptiness are checked; the individual ids are not.
            RuleFor(virtualLanguage => virtualLanguage.IdList)
                .NotNull()
                .NotEmpty();
        }
    }

    public class DeleteVirtualLanguagesViaUrlValidator : AbstractValidator<DeleteVirtualLanguagesViaUrl>
    {
        public DeleteVirtualLanguagesViaUrlValidator()
        {
            RuleFor(virtualLanguage => virtualLanguage.IdList)
                .NotNull()
                .NotEmpty();
        }
    }
}
