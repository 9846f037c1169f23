/*
 * Copies property values between objects of unrelated types by matching public property names,
 * using reflection. A value moves only when the destination property's type can be assigned from
 * the source property's type. CopyPropertiesTo uses the compile-time types T and U, so a
 * destination declared as a base class gets only the base-class properties. CopyPropertyValues
 * uses the runtime types of both objects.
 */
using System.Linq;
using System.Reflection;


namespace FaxAlarmsManager
{
    public static class Utils
    {
        public static void CopyPropertiesTo<T, U>(this T source, U dest)
        {
            var sourceProps = typeof(T).GetProperties ();
            var destProps = typeof(U).GetProperties ();

            for (int i = 0; i < destProps.Length; i++)
            {
                var destprop = destProps[i];
                // Type matching is strict. A string source can fill an object destination, but an
                // int source cannot fill a long destination, because
                // typeof(long).IsAssignableFrom(typeof(int)) is false. A matching destination
                // without a setter makes SetValue throw.
                foreach (var sourceProp in sourceProps.Where(p => p.Name == destprop.Name && destprop.PropertyType.IsAssignableFrom(p.PropertyType)))
                {
                    destprop.SetValue(dest, sourceProp.GetValue(source, null), null);
                }
            }
        }

        public static void CopyPropertyValues(object source, object destination)
        {
            var destProperties = destination.GetType().GetProperties();
              
            foreach (var sourceProperty in source.GetType().GetProperties())
            {
                foreach (var destProperty in destProperties)
                {
                    if (destProperty.Name == sourceProperty.Name &&
                        destProperty.PropertyType.IsAssignableFrom(sourceProperty.PropertyType))
                    {
                        destProperty.SetValue(destination, sourceProperty.GetValue(source, new object[] { }), new object[] { });
                   
                     // Property names are unique within a type, so after the first match the rest
                     // of the destination list is skipped.
                     break;
                    }
                }
            }
        }
    }

   
}
