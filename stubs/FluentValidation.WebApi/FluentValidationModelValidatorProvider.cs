// Replacement for FluentValidation.WebApi's model validator provider: Web API model binding asks it
// for the validator of each bound model, which the factory supplies, and the failures of that
// validator go into ModelState.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Metadata;
using System.Web.Http.Validation;

namespace FluentValidation.WebApi
{
    public class FluentValidationModelValidatorProvider : ModelValidatorProvider
    {
        public IValidatorFactory ValidatorFactory { get; set; }

        public static void Configure(HttpConfiguration configuration, Action<FluentValidationModelValidatorProvider> configurationExpression = null)
        {
            var provider = new FluentValidationModelValidatorProvider();
            configurationExpression?.Invoke(provider);
            configuration.Services.Add(typeof(ModelValidatorProvider), provider);
        }

        public override IEnumerable<ModelValidator> GetValidators(ModelMetadata metadata, IEnumerable<ModelValidatorProvider> validatorProviders)
        {
            // With no ValidatorFactory set, nothing is validated. FluentValidation's own provider
            // falls back to an attribute-based factory.
            IValidator validator = metadata.ContainerType == null ? ValidatorFactory?.GetValidator(metadata.ModelType) : null;
            return validator == null ? Enumerable.Empty<ModelValidator>() : new[] { new FluentValidationModelValidator(validatorProviders, validator) };
        }

        private class FluentValidationModelValidator : ModelValidator
        {
            private readonly IValidator _validator;

            public FluentValidationModelValidator(IEnumerable<ModelValidatorProvider> validatorProviders, IValidator validator) : base(validatorProviders)
            {
                _validator = validator;
            }

            public override IEnumerable<ModelValidationResult> Validate(ModelMetadata metadata, object container)
            {
                if (metadata.Model == null)
                {
                    return Enumerable.Empty<ModelValidationResult>();
                }
                Results.ValidationResult result = _validator.Validate(new ValidationContext<object>(metadata.Model));
                return result.Errors.Select(e => new ModelValidationResult { MemberName = e.PropertyName, Message = e.ErrorMessage }).ToList();
            }
        }
    }
}
