// Replacement for Swashbuckle.Swagger.SchemaRegistry: the JSON schema of each CLR type used by
// the API, complex types kept once under definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Swashbuckle.Swagger
{
    public class SchemaRegistry
    {
        public IDictionary<string, Schema> Definitions { get; } = new SortedDictionary<string, Schema>(StringComparer.Ordinal);

        public Schema GetOrRegister(Type type)
        {
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
            {
                type = type.GetGenericArguments()[0];
            }
            type = Nullable.GetUnderlyingType(type) ?? type;

            if (type == typeof(string) || type == typeof(Guid) || type == typeof(Uri)) return new Schema { type = "string" };
            if (type == typeof(bool)) return new Schema { type = "boolean" };
            if (type == typeof(int) || type == typeof(short) || type == typeof(byte)) return new Schema { type = "integer", format = "int32" };
            if (type == typeof(long)) return new Schema { type = "integer", format = "int64" };
            if (type == typeof(float) || type == typeof(double) || type == typeof(decimal)) return new Schema { type = "number", format = type == typeof(float) ? "float" : "double" };
            if (type == typeof(DateTime) || type == typeof(DateTimeOffset)) return new Schema { type = "string", format = "date-time" };
            // Enums always come out as their string names here, while Swashbuckle by default lists
            // their integer values unless it is told to describe enums as strings.
            if (type.IsEnum) return new Schema { type = "string", @enum = Enum.GetNames(type).Cast<object>().ToList() };

            Type dictionary = FindGeneric(type, typeof(IDictionary<,>));
            if (dictionary != null)
            {
                return new Schema { type = "object", additionalProperties = GetOrRegister(dictionary.GetGenericArguments()[1]) };
            }
            Type enumerable = type.IsArray ? null : FindGeneric(type, typeof(IEnumerable<>));
            if (type.IsArray || enumerable != null)
            {
                return new Schema { type = "array", items = GetOrRegister(type.IsArray ? type.GetElementType() : enumerable.GetGenericArguments()[0]) };
            }
            if (typeof(IEnumerable).IsAssignableFrom(type) || type == typeof(object))
            {
                return new Schema { type = "object" };
            }

            // Definitions are keyed by the bare type name, so a second type with the same name
            // reuses the first one's schema, where Swashbuckle throws on conflicting schema ids.
            if (!Definitions.ContainsKey(type.Name))
            {
                var schema = new Schema { type = "object", properties = new SortedDictionary<string, Schema>(StringComparer.Ordinal) };
                Definitions[type.Name] = schema;
                foreach (PropertyInfo property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    schema.properties[property.Name] = GetOrRegister(property.PropertyType);
                }
            }
            return new Schema { @ref = "#/definitions/" + type.Name };
        }

        private static Type FindGeneric(Type type, Type definition)
        {
            return new[] { type }.Concat(type.GetInterfaces())
                .FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == definition);
        }
    }
}
