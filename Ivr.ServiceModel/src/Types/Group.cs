/*
 * Defines the TableGroup row and its equality rules. EqualsIgnoreId checks every stored field
 * except Id, Equals adds the Id, and CheckGroupData handles the nested GroupData, which counts as
 * equal to any non-null GroupData.
 */
using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    /// <summary>
    /// Defines the "Groups" table, which holds all the Groups of the IVR system,
    /// These group correlate to the overload that regular call-centers have (basic group of agents)
    /// The static data:
    /// - the <see cref="RoutingMethod"/> field that can be either RoundRobin or SimultaneousRing
    /// </summary>
    public class TableGroup
    {
        [AutoIncrement]
        public long Id { get; set; }

        [Index(Unique = true)]
        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// The ServiceStack attribute gives the column a default of 0, which matches the int
        /// property's own starting value.
        /// </summary>
        [Default(0)]
        public int AlertTime { get; set; }

        public RoutingMethod RoutingMethod { get; set; }

        public long? LongSpare1 { get; set; }

        public long? LongSpare2 { get; set; }

        public string StringSpare1 { get; set; }

        public string StringSpare2 { get; set; }

        public string StringSpare3 { get; set; }

        public GroupData GroupData { get; set; }
        
        #region New methods

        public bool EqualsIgnoreId(object obj)
        {
            var other = obj as TableGroup;
            if (other == null)
            {
                return false;
            }

            // Name must be non-null here because Equals is called on it. Description compares
            // case-sensitively, while the three string spares pass ignoreCase true, so "Abc" and
            // "ABC" match there. In string.Compare, two nulls count as equal.
            if (Name.Equals(other.Name) &&
                string.Compare(Description, other.Description) == 0 &&
                AlertTime == other.AlertTime &&
                RoutingMethod.Equals(other.RoutingMethod) &&
                LongSpare1 == other.LongSpare1 &&
                LongSpare2 == other.LongSpare2 &&
                string.Compare(StringSpare1, other.StringSpare1, true) == 0 &&
                string.Compare(StringSpare2, other.StringSpare2, true) == 0 &&
                string.Compare(StringSpare3, other.StringSpare3, true) == 0 &&
                CheckGroupData(other))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true when both GroupData values are null and false when exactly one is null;
        /// otherwise the GroupData objects decide. This keeps a missing GroupData from throwing.
        /// </summary>
        private bool CheckGroupData(TableGroup other)
        {
            if (GroupData == null && other.GroupData == null)
            {
                return true;
            }

            if (GroupData != null && other.GroupData != null)
            {
                return GroupData.Equals(other.GroupData);
            }

            return false;
        }

        /// <summary>
        /// Runs the field comparison first and the Id check last, so a non-TableGroup or any
        /// differing field returns false before Id is read.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as TableGroup;
            if (other == null)
            {
                return false;
            }

            return EqualsIgnoreId(other) && Id == other.Id;
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        #endregion
    }

    /// <summary>
    /// With no fields, Equals returns true for any non-null GroupData.
    /// </summary>
    public class GroupData
    {
        public override bool Equals(object obj)
        {
            var other = obj as GroupData;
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
