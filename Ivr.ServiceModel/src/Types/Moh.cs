namespace Ivr.ServiceModel.Types
{
    using ServiceStack.DataAnnotations;

    /// <summary>
    /// Defines the "Mohs" table, which holds all the Music on Hold.
    /// The static data held within a <see cref="MohData"/> implementation, 
    /// additional data can be holds in the "StringSpare" and "LongSpare" fields.
    /// </summary>
    public class TableMoh
    {
        /// <summary>
        /// The Id of the Mohs, Auto-incremental (as needed) by ServiceStack.Ormlite
        /// </summary>
        [AutoIncrement]
        public long Id { get; set; }

        /// <summary>
        /// The name of the Mohs table instance
        /// </summary>
        [Index(Unique = true)]
        public string Name { get; set; }

        /// <summary>
        /// The description of the Mohs table instance
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// A free field for a "long" type of scalar
        /// </summary>
        public long? LongSpare1 { get; set; }

        /// <summary>
        /// A free field for a "long" type of scalar
        /// </summary>
        public long? LongSpare2 { get; set; }

        /// <summary>
        /// A free field for a "string" type of scalar
        /// </summary>
        public string StringSpare1 { get; set; }

        /// <summary>
        /// A free field for a "string" type of scalar
        /// </summary>
        public string StringSpare2 { get; set; }

        /// <summary>
        /// A free field for a "string" type of scalar
        /// </summary>
        public string StringSpare3 { get; set; }

        /// <summary>
        /// A link to additional table that holds data about the Moh <see cref="MohData"/>
        /// </summary>
        public MohData Data { get; set; }

        /// <summary>
        /// Compares all the fields as the same, except the Id field
        /// <remarks>This method is used by the underlying ServiceStack.Ormlite mechanism to decide if the specific Moh is identical to the on in the DB</remarks>
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current Moh fields (except the Id) - returns true, otherwise false</returns>
        public bool EqualsIgnoreId(object obj)
        {
            // Returns false for a null or non-TableMoh argument.
            var other = obj as TableMoh;
            if (other == null)
            {
                return false;
            }

            // Name and Data are dereferenced directly, so both must be set on this instance. Name
            // is ordinal and Description must match in case, while the spares ignore case.
            // Data.Equals is true for any two non-null MohData and false when other.Data is null.
            if (Name.Equals(other.Name) &&
                string.Compare(Description, other.Description) == 0 &&
                LongSpare1 == other.LongSpare1 &&
                LongSpare2 == other.LongSpare2 &&
                string.Compare(StringSpare1, other.StringSpare1, true) == 0 && 
                string.Compare(StringSpare2, other.StringSpare2, true) == 0 && 
                string.Compare(StringSpare3, other.StringSpare3, true) == 0 && 
                Data.Equals(other.Data))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Overrides the Moh.Equals method and compares all the fields as the same, INCLUDING the Id field
        /// <remarks>This method is used by the underlying ServiceStack.Ormlite mechanism to decide if the specific Moh is identical to the on in the DB</remarks>
        /// </summary>
        /// <param name="obj">The caller compares the current object to obj</param>
        /// <returns>If all the fields are the same as the current Moh fields (including the Id) - returns true, otherwise false</returns>
        public override bool Equals(object obj)
        {
            var other = obj as TableMoh;
            if (other == null)
            {
                return false;
            }
            // Id is compared only after the content matches, so the same content under two Ids is
            // unequal.
            return EqualsIgnoreId(other) && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

    /// <summary>
    /// A table that holds data about the <see cref="TableMoh"/> table. Holds data about the Moh.
    /// </summary>
    public class MohData
    {
        /// <summary>
        /// MohData has no fields, so any two non-null instances are equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as MohData;
            if (other == null)
            {
                return false;
            }

            return true;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
