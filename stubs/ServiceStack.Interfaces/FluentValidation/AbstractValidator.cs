// Stand-in for ServiceStack v3's FluentValidation: validators made of rules (RuleFor), conditions (When) and rule sets.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using ServiceStack.FluentValidation.Results;
using ServiceStack.FluentValidation.Validators;
using ServiceStack.ServiceInterface;

namespace ServiceStack.FluentValidation
{
    public enum CascadeMode
    {
        /// <summary>Every check of a rule runs.</summary>
        Continue,
        /// <summary>A rule stops at its first failing check.</summary>
        StopOnFirstFailure
    }

    public enum ApplyConditionTo
    {
        AllValidators,
        CurrentValidator
    }

    public static class ValidatorOptions
    {
        public static CascadeMode CascadeMode = CascadeMode.Continue;
    }

    public interface IValidator
    {
        ValidationResult Validate(object instance);
        ValidationResult Validate(ValidationContext context);
        bool CanValidateInstancesOfType(Type type);
    }

    public interface IValidator<in T> : IValidator
    {
        ValidationResult Validate(T instance);
    }

    /// <summary>
    /// One validation run: the object, the rule sets chosen besides the rules outside any set (e.g. "PUT"),
    /// and the path of the object within the request (empty at the top).
    /// </summary>
    public class ValidationContext
    {
        public ValidationContext(object instanceToValidate, params string[] ruleSets)
        {
            InstanceToValidate = instanceToValidate;
            RuleSets = ruleSets ?? new string[0];
        }

        public object InstanceToValidate { get; private set; }
        public string[] RuleSets { get; private set; }
        public string PropertyChain { get; set; }
    }

    /// <summary>
    /// The checks made on one property: each check with its condition, run in order.
    /// </summary>
    public class PropertyRule
    {
        internal PropertyRule(Func<object, object> property, string propertyName, string[] ruleSets, Func<object, bool> condition)
        {
            Property = property;
            PropertyName = propertyName;
            DisplayName = Regex.Replace(propertyName.Split('.').Last(), "(?<=[a-z])(?=[A-Z])", " ");
            RuleSets = ruleSets;
            Condition = condition;
            Validators = new List<IPropertyValidator>();
        }

        public Func<object, object> Property { get; private set; }
        public string PropertyName { get; private set; }
        public string DisplayName { get; private set; }
        public string[] RuleSets { get; private set; }
        public Func<object, bool> Condition { get; private set; }
        public List<IPropertyValidator> Validators { get; private set; }

        public IEnumerable<ValidationFailure> Validate(ValidationContext context)
        {
            var instance = context.InstanceToValidate;
            if (RuleSets.Length > 0 && !RuleSets.Any(r => context.RuleSets.Contains(r, StringComparer.OrdinalIgnoreCase)))
            {
                yield break;
            }
            if (!Condition(instance))
            {
                yield break;
            }

            var propertyName = string.IsNullOrEmpty(context.PropertyChain) ? PropertyName : context.PropertyChain + "." + PropertyName;
            var value = Property(instance);
            foreach (var validator in Validators)
            {
                if (validator.Condition != null && !validator.Condition(instance))
                {
                    continue;
                }
                var failures = validator.Validate(new PropertyValidatorContext(context, instance, value, propertyName, DisplayName)).ToList();
                foreach (var failure in failures)
                {
                    yield return failure;
                }
                if (failures.Count > 0 && ValidatorOptions.CascadeMode == CascadeMode.StopOnFirstFailure)
                {
                    yield break;
                }
            }
        }
    }

    public abstract class AbstractValidator<T> : IValidator<T>
    {
        private readonly List<PropertyRule> _rules = new List<PropertyRule>();
        private readonly Stack<Func<object, bool>> _conditions = new Stack<Func<object, bool>>();
        private string[] _ruleSets = new string[0];

        public IRuleBuilderInitial<T, TProperty> RuleFor<TProperty>(Expression<Func<T, TProperty>> expression)
        {
            var getter = expression.Compile();
            var conditions = _conditions.ToArray();
            var rule = new PropertyRule(o => getter((T)o), PropertyPath(expression.Body), _ruleSets, o => conditions.All(c => c(o)));
            _rules.Add(rule);
            return new RuleBuilder<T, TProperty>(rule);
        }

        /// <summary>
        /// The rules made by action apply only where predicate holds.
        /// </summary>
        public void When(Func<T, bool> predicate, Action action)
        {
            _conditions.Push(o => predicate((T)o));
            try { action(); }
            finally { _conditions.Pop(); }
        }

        public void Unless(Func<T, bool> predicate, Action action)
        {
            When(o => !predicate(o), action);
        }

        /// <summary>
        /// The rules made by action run only when the validation asks for one of these rule sets.
        /// </summary>
        public void RuleSet(string ruleSetName, Action action)
        {
            var outer = _ruleSets;
            _ruleSets = ruleSetName.Split(',').Select(r => r.Trim()).ToArray();
            try { action(); }
            finally { _ruleSets = outer; }
        }

        /// <summary>
        /// Rule sets named by HTTP method: ApplyTo.Put runs for PUT requests only.
        /// </summary>
        public void RuleSet(ApplyTo appliesTo, Action action)
        {
            RuleSet(string.Join(",", appliesTo.ToHttpMethods()), action);
        }

        public virtual ValidationResult Validate(T instance)
        {
            return Validate(new ValidationContext(instance));
        }

        public ValidationResult Validate(object instance)
        {
            // This stub only casts here. A wrongly typed instance throws InvalidCastException, and
            // for a reference type T a null instance goes on into the rules. FluentValidation
            // checks both first: it throws ArgumentNullException for null and
            // InvalidOperationException for a type it cannot validate.
            return Validate((T)instance);
        }

        public virtual ValidationResult Validate(ValidationContext context)
        {
            return new ValidationResult(_rules.SelectMany(rule => rule.Validate(context)).ToList());
        }

        public bool CanValidateInstancesOfType(Type type)
        {
            return typeof(T).IsAssignableFrom(type);
        }

        /// <summary>
        /// Only a chain of member accesses gives a name, e.g. x =&gt; x.Address.Postcode gives
        /// "Address.Postcode". Any other lambda body gives an empty name and display name in this
        /// stub, where FluentValidation throws when it cannot work out the property name and none
        /// is given.
        /// </summary>
        private static string PropertyPath(Expression body)
        {
            var names = new List<string>();
            while (body is MemberExpression)
            {
                var member = (MemberExpression)body;
                names.Insert(0, member.Member.Name);
                body = member.Expression;
            }
            return string.Join(".", names);
        }
    }
}
