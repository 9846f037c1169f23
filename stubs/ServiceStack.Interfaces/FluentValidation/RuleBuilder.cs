// Stand-in for ServiceStack v3's FluentValidation rule builder: the chain after RuleFor (NotNull().WithMessage(...)...).
using System;
using System.Collections.Generic;
using System.Linq;
using ServiceStack.FluentValidation.Validators;

namespace ServiceStack.FluentValidation
{
    public interface IRuleBuilder<T, out TProperty>
    {
        IRuleBuilderOptions<T, TProperty> SetValidator(IPropertyValidator validator);
        IRuleBuilderOptions<T, TProperty> SetValidator(IValidator<TProperty> validator);
    }

    public interface IRuleBuilderInitial<T, out TProperty> : IRuleBuilder<T, TProperty> { }

    public interface IRuleBuilderOptions<T, out TProperty> : IRuleBuilder<T, TProperty>
    {
        PropertyRule Rule { get; }
    }

    internal class RuleBuilder<T, TProperty> : IRuleBuilderInitial<T, TProperty>, IRuleBuilderOptions<T, TProperty>
    {
        public RuleBuilder(PropertyRule rule)
        {
            Rule = rule;
        }

        public PropertyRule Rule { get; private set; }

        public IRuleBuilderOptions<T, TProperty> SetValidator(IPropertyValidator validator)
        {
            // A null validator is added as it is, while FluentValidation's SetValidator throws
            // ArgumentNullException at once.
            Rule.Validators.Add(validator);
            return this;
        }

        public IRuleBuilderOptions<T, TProperty> SetValidator(IValidator<TProperty> validator)
        {
            return SetValidator(new ChildValidatorAdaptor(validator, false));
        }
    }

    /// <summary>
    /// The checks: each adds one to the rule.
    /// </summary>
    public static class DefaultValidatorExtensions
    {
        public static IRuleBuilderOptions<T, TProperty> NotNull<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new NotNullValidator());
        }

        public static IRuleBuilderOptions<T, TProperty> NotEmpty<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder)
        {
            return ruleBuilder.SetValidator(new NotEmptyValidator(default(TProperty)));
        }

        public static IRuleBuilderOptions<T, TProperty> Equal<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder, TProperty toCompare)
        {
            return ruleBuilder.SetValidator(new EqualValidator(o => toCompare, true));
        }

        public static IRuleBuilderOptions<T, TProperty> NotEqual<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder, TProperty toCompare)
        {
            return ruleBuilder.SetValidator(new EqualValidator(o => toCompare, false));
        }

        public static IRuleBuilderOptions<T, TProperty> NotEqual<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder, Func<T, TProperty> toCompare)
        {
            return ruleBuilder.SetValidator(new EqualValidator(o => toCompare((T)o), false));
        }

        public static IRuleBuilderOptions<T, TProperty> GreaterThan<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder, TProperty valueToCompare)
            where TProperty : IComparable<TProperty>, IComparable
        {
            return ruleBuilder.SetValidator(new ComparisonValidator(valueToCompare, c => c > 0, "'{PropertyName}' must be greater than '{ComparisonValue}'."));
        }

        public static IRuleBuilderOptions<T, TProperty> GreaterThanOrEqualTo<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder, TProperty valueToCompare)
            where TProperty : IComparable<TProperty>, IComparable
        {
            return ruleBuilder.SetValidator(new ComparisonValidator(valueToCompare, c => c >= 0, "'{PropertyName}' must be greater than or equal to '{ComparisonValue}'."));
        }

        public static IRuleBuilderOptions<T, TProperty> LessThanOrEqualTo<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder, TProperty valueToCompare)
            where TProperty : IComparable<TProperty>, IComparable
        {
            return ruleBuilder.SetValidator(new ComparisonValidator(valueToCompare, c => c <= 0, "'{PropertyName}' must be less than or equal to '{ComparisonValue}'."));
        }

        public static IRuleBuilderOptions<T, TProperty> InclusiveBetween<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder, TProperty from, TProperty to)
            where TProperty : IComparable<TProperty>, IComparable
        {
            return ruleBuilder.SetValidator(new InclusiveBetweenValidator(from, to));
        }

        public static IRuleBuilderOptions<T, TProperty> Must<T, TProperty>(this IRuleBuilder<T, TProperty> ruleBuilder, Func<TProperty, bool> predicate)
        {
            return ruleBuilder.SetValidator(new PredicateValidator((instance, value) => predicate((TProperty)value)));
        }

        public static IRuleBuilderOptions<T, IEnumerable<TCollectionElement>> SetCollectionValidator<T, TCollectionElement>(this IRuleBuilder<T, IEnumerable<TCollectionElement>> ruleBuilder, IValidator<TCollectionElement> validator)
        {
            return ruleBuilder.SetValidator(new ChildValidatorAdaptor(validator, true));
        }
    }

    /// <summary>
    /// Options for the check added last (or, for When, by default all checks of the rule so far).
    /// </summary>
    public static class DefaultValidatorOptions
    {
        public static IRuleBuilderOptions<T, TProperty> WithMessage<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, string errorMessage)
        {
            rule.Rule.Validators.Last().ErrorMessage = errorMessage;
            return rule;
        }

        public static IRuleBuilderOptions<T, TProperty> When<T, TProperty>(this IRuleBuilderOptions<T, TProperty> rule, Func<T, bool> predicate, ApplyConditionTo applyConditionTo = ApplyConditionTo.AllValidators)
        {
            var validators = applyConditionTo == ApplyConditionTo.AllValidators ? rule.Rule.Validators : rule.Rule.Validators.Skip(rule.Rule.Validators.Count - 1);
            foreach (var validator in validators)
            {
                var previous = validator.Condition;
                validator.Condition = o => (previous == null || previous(o)) && predicate((T)o);
            }
            return rule;
        }
    }
}
