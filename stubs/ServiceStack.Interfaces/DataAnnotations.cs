// Stand-in for ServiceStack v3 OrmLite table attributes (ServiceStack.DataAnnotations) used by the model classes.
using System;

namespace ServiceStack.DataAnnotations
{
    /// <summary>
    /// Creates an index on the column when the table is created.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class IndexAttribute : Attribute
    {
        public bool Unique { get; set; }
    }

    /// <summary>
    /// The column is an auto-increment primary key: its value is given by the database on insert.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class AutoIncrementAttribute : Attribute { }

    /// <summary>
    /// The column's DEFAULT value when the table is created.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public class DefaultAttribute : Attribute
    {
        public DefaultAttribute(int intValue)
        {
            IntValue = intValue;
            DefaultType = typeof(int);
            DefaultValue = intValue.ToString();
        }

        public int IntValue { get; set; }
        public Type DefaultType { get; set; }
        public string DefaultValue { get; set; }
    }
}
