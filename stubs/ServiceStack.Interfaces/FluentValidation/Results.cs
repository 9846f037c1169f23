// Stand-in for ServiceStack v3's FluentValidation results: a validation outcome and its failures.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ServiceStack.FluentValidation.Results
{
    public class ValidationFailure
    {
        public ValidationFailure(string propertyName, string errorMessage, object attemptedValue = null)
        {
            PropertyName = propertyName;
            ErrorMessage = errorMessage;
            AttemptedValue = attemptedValue;
        }

        public string PropertyName { get; set; }
        public string ErrorMessage { get; set; }
        public object AttemptedValue { get; set; }
        /// <summary>The failed check, e.g. "NotEmpty" or "GreaterThan".</summary>
        public string ErrorCode { get; set; }

        public override string ToString()
        {
            return ErrorMessage;
        }
    }

    public class ValidationResult
    {
        public ValidationResult() : this(new List<ValidationFailure>()) { }

        public ValidationResult(IEnumerable<ValidationFailure> failures)
        {
            // FluentValidation's own result drops null failures. This stub keeps them, so each
            // null failure still counts against IsValid.
            Errors = failures.ToList();
        }

        public IList<ValidationFailure> Errors { get; private set; }

        public bool IsValid
        {
            get { return Errors.Count == 0; }
        }
    }
}

namespace ServiceStack.FluentValidation
{
    using ServiceStack.FluentValidation.Results;

    public class ValidationException : ArgumentException
    {
        public ValidationException(IEnumerable<ValidationFailure> errors)
            : base(string.Join(Environment.NewLine, errors.Select(e => e.ErrorMessage)))
        {
            Errors = errors;
        }

        public IEnumerable<ValidationFailure> Errors { get; private set; }
    }
}
