// Part of the ServiceStack v3 stand-in, the members the IVR server (Ivr) calls:
// TranslateTo (a new object of another type with the same-named properties copied over).
using System;
using System.Linq;

namespace ServiceStack.Common
{
    public static class TranslateExtensions
    {
        /// <summary>
        /// Copies each readable property of <paramref name="from"/> to the writable property of the same name
        /// of a new <typeparamref name="To"/>; enums and other values are converted to the target's type
        /// (by name for enums and strings), properties that cannot be converted are left unset.
        /// </summary>
        public static To TranslateTo<To>(this object from) where To : new()
        {
            var to = new To();
            if (from == null) return to;
            var sources = from.GetType().GetProperties().Where(p => p.CanRead && p.GetIndexParameters().Length == 0)
                .GroupBy(p => p.Name).ToDictionary(g => g.Key, g => g.First());
            foreach (var target in typeof(To).GetProperties().Where(p => p.CanWrite && p.GetIndexParameters().Length == 0))
            {
                if (!sources.TryGetValue(target.Name, out var source)) continue;
                object value = source.GetValue(from, null);
                if (TryConvert(value, target.PropertyType, out object converted)) target.SetValue(to, converted, null);
            }
            return to;
        }

        private static bool TryConvert(object value, Type type, out object converted)
        {
            converted = null;
            Type plain = Nullable.GetUnderlyingType(type) ?? type;
            if (value == null) return !type.IsValueType || plain != type;
            if (type.IsInstanceOfType(value))
            {
                converted = value;
                return true;
            }
            try
            {
                if (plain == typeof(string)) converted = value.ToString();
                else if (plain.IsEnum) converted = Enum.Parse(plain, value.ToString(), true);
                else if (value is IConvertible && typeof(IConvertible).IsAssignableFrom(plain)) converted = Convert.ChangeType(value, plain);
                else return false;
                return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is ArgumentException || ex is OverflowException)
            {
                return false;
            }
        }
    }
}
