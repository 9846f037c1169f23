// Stand-in for ServiceStack v3's FluentValidation property checks (ServiceStack.FluentValidation.Validators).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.FluentValidation.Results;

namespace ServiceStack.FluentValidation.Validators
{
    /// <summary>
    /// What a check sees: the object validated, the property's value and its names.
    /// </summary>
    public class PropertyValidatorContext
    {
        public PropertyValidatorContext(ValidationContext parentContext, object instance, object propertyValue, string propertyName, string displayName)
        {
            ParentContext = parentContext;
            Instance = instance;
            PropertyValue = propertyValue;
            PropertyName = propertyName;
            DisplayName = displayName;
        }

        public ValidationContext ParentContext { get; private set; }
        public object Instance { get; private set; }
        public object PropertyValue { get; private set; }
        public string PropertyName { get; private set; }
        public string DisplayName { get; private set; }
    }

    public interface IPropertyValidator
    {
        IEnumerable<ValidationFailure> Validate(PropertyValidatorContext context);
        string ErrorMessage { get; set; }
        /// <summary>Set when WithMessage replaced the default message.</summary>
        bool HasCustomMessage { get; }
        Func<object, bool> Condition { get; set; }
    }

    /// <summary>
    /// A check that passes or fails as a whole; its message may name {PropertyName}, {PropertyValue} and
    /// the check's own arguments.
    /// </summary>
    public abstract class PropertyValidator : IPropertyValidator
    {
        private string _errorMessage;

        protected PropertyValidator(string defaultMessage)
        {
            _errorMessage = defaultMessage;
        }

        public string ErrorMessage
        {
            get { return _errorMessage; }
            set { _errorMessage = value; HasCustomMessage = true; }
        }

        public bool HasCustomMessage { get; private set; }
        public Func<object, bool> Condition { get; set; }

        protected abstract bool IsValid(PropertyValidatorContext context);

        protected virtual IDictionary<string, object> MessageArguments(PropertyValidatorContext context)
        {
            return new Dictionary<string, object>();
        }

        public IEnumerable<ValidationFailure> Validate(PropertyValidatorContext context)
        {
            if (IsValid(context))
            {
                return Enumerable.Empty<ValidationFailure>();
            }

            var args = MessageArguments(context);
            args["PropertyName"] = context.DisplayName;
            args["PropertyValue"] = context.PropertyValue;
            var message = args.Aggregate(ErrorMessage, (m, a) => m.Replace("{" + a.Key + "}", Convert.ToString(a.Value)));
            var code = GetType().Name.Replace("Validator", "");
            return new[] { new ValidationFailure(context.PropertyName, message, context.PropertyValue) { ErrorCode = code } };
        }
    }

    public class NotNullValidator : PropertyValidator
    {
        public NotNullValidator() : base("'{PropertyName}' must not be empty.") { }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            return context.PropertyValue != null;
        }
    }

    /// <summary>
    /// Fails on null, a blank string, an empty collection and the type's default value (0, false, first enum member).
    /// </summary>
    public class NotEmptyValidator : PropertyValidator
    {
        private readonly object _defaultValue;

        public NotEmptyValidator(object defaultValue) : base("'{PropertyName}' should not be empty.")
        {
            _defaultValue = defaultValue;
        }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            var value = context.PropertyValue;
            if (value == null || (value is string && string.IsNullOrWhiteSpace((string)value)))
            {
                return false;
            }
            var collection = value as IEnumerable;
            if (collection != null && !(value is string) && !collection.Cast<object>().Any())
            {
                return false;
            }
            return !Equals(value, _defaultValue);
        }
    }

    /// <summary>
    /// Equal or not equal to a fixed value or to another property of the same object.
    /// </summary>
    public class EqualValidator : PropertyValidator
    {
        private readonly Func<object, object> _comparisonValue;
        private readonly bool _equal;

        public EqualValidator(Func<object, object> comparisonValue, bool equal)
            : base(equal ? "'{PropertyName}' should be equal to '{ComparisonValue}'." : "'{PropertyName}' should not be equal to '{ComparisonValue}'.")
        {
            _comparisonValue = comparisonValue;
            _equal = equal;
        }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            return Equals(context.PropertyValue, _comparisonValue(context.Instance)) == _equal;
        }

        protected override IDictionary<string, object> MessageArguments(PropertyValidatorContext context)
        {
            return new Dictionary<string, object> { { "ComparisonValue", _comparisonValue(context.Instance) } };
        }
    }

    /// <summary>
    /// Compares with a fixed value; a null value passes, as NotNull reports it.
    /// </summary>
    public class ComparisonValidator : PropertyValidator
    {
        private readonly IComparable _valueToCompare;
        private readonly Func<int, bool> _accept;

        public ComparisonValidator(IComparable valueToCompare, Func<int, bool> accept, string defaultMessage) : base(defaultMessage)
        {
            _valueToCompare = valueToCompare;
            _accept = accept;
        }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            var value = context.PropertyValue as IComparable;
            return value == null || _accept(value.CompareTo(_valueToCompare));
        }

        protected override IDictionary<string, object> MessageArguments(PropertyValidatorContext context)
        {
            return new Dictionary<string, object> { { "ComparisonValue", _valueToCompare } };
        }
    }

    public class InclusiveBetweenValidator : PropertyValidator
    {
        private readonly IComparable _from;
        private readonly IComparable _to;

        /// <summary>
        /// A reversed range (from greater than to) is accepted here, so every non-null value then
        /// fails. FluentValidation's constructor throws ArgumentOutOfRangeException when to is less
        /// than from.
        /// </summary>
        public InclusiveBetweenValidator(IComparable from, IComparable to)
            : base("'{PropertyName}' must be between {From} and {To}. You entered {PropertyValue}.")
        {
            _from = from;
            _to = to;
        }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            var value = context.PropertyValue as IComparable;
            return value == null || (value.CompareTo(_from) >= 0 && value.CompareTo(_to) <= 0);
        }

        protected override IDictionary<string, object> MessageArguments(PropertyValidatorContext context)
        {
            return new Dictionary<string, object> { { "From", _from }, { "To", _to } };
        }
    }

    public class PredicateValidator : PropertyValidator
    {
        private readonly Func<object, object, bool> _predicate;

        public PredicateValidator(Func<object, object, bool> predicate)
            : base("The specified condition was not met for '{PropertyName}'.")
        {
            _predicate = predicate;
        }

        protected override bool IsValid(PropertyValidatorContext context)
        {
            return _predicate(context.Instance, context.PropertyValue);
        }
    }

    /// <summary>
    /// Runs another validator on the property's value (SetValidator), or on each item of it
    /// (SetCollectionValidator), with the caller's rule sets. Failures are named after the path, e.g.
    /// "Ivr.Name" or "Prompts[0].Name"; a WithMessage given here replaces their messages.
    /// </summary>
    public class ChildValidatorAdaptor : IPropertyValidator
    {
        private readonly IValidator _validator;
        private readonly bool _eachItem;

        public ChildValidatorAdaptor(IValidator validator, bool eachItem)
        {
            _validator = validator;
            _eachItem = eachItem;
        }

        public string ErrorMessage { get; set; }
        public bool HasCustomMessage { get { return ErrorMessage != null; } }
        public Func<object, bool> Condition { get; set; }

        public IEnumerable<ValidationFailure> Validate(PropertyValidatorContext context)
        {
            if (context.PropertyValue == null)
            {
                return Enumerable.Empty<ValidationFailure>();
            }

            var items = _eachItem
                ? ((IEnumerable)context.PropertyValue).Cast<object>().Select((item, i) => new { item, path = context.PropertyName + "[" + i + "]" })
                : new[] { new { item = context.PropertyValue, path = context.PropertyName } };

            var failures = new List<ValidationFailure>();
            foreach (var entry in items.Where(e => e.item != null))
            {
                var child = new ValidationContext(entry.item, context.ParentContext.RuleSets) { PropertyChain = entry.path };
                foreach (var failure in _validator.Validate(child).Errors)
                {
                    if (HasCustomMessage)
                    {
                        failure.ErrorMessage = ErrorMessage.Replace("{PropertyName}", context.DisplayName);
                    }
                    failures.Add(failure);
                }
            }
            return failures;
        }
    }
}
