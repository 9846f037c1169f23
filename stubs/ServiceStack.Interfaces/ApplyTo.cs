// Stand-in for ServiceStack v3's ApplyTo: the HTTP methods a validation rule set is for.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceStack.ServiceInterface
{
    [Flags]
    public enum ApplyTo
    {
        None = 0,
        Get = 1,
        Post = 2,
        Put = 4,
        Delete = 8,
        Patch = 16
    }

    public static class ApplyToExtensions
    {
        /// <summary>
        /// The rule set names of these flags: the HTTP methods in capitals, e.g. Put gives "PUT".
        /// </summary>
        public static IEnumerable<string> ToHttpMethods(this ApplyTo applyTo)
        {
            return Enum.GetValues(typeof(ApplyTo)).Cast<ApplyTo>()
                .Where(f => f != ApplyTo.None && applyTo.HasFlag(f))
                .Select(f => f.ToString().ToUpperInvariant());
        }
    }
}

namespace ServiceStack.ServiceInterface.Validation
{
    using ServiceStack.FluentValidation;
    using ServiceStack.FluentValidation.Results;

    public static class ValidatorExtensions
    {
        /// <summary>
        /// Validates a request as the host does: the rules outside any rule set, plus those for its HTTP method.
        /// </summary>
        public static ValidationResult ValidateRequest(this IValidator validator, object requestDto, string httpMethod)
        {
            return validator.Validate(new ValidationContext(requestDto, httpMethod.ToUpperInvariant()));
        }
    }
}
