/*
 * Stores a workflow as an OrmLite row with an auto-increment Id, a unique Name, a description, a
 * nested WorkFlowData and five spare columns. EqualsIgnoreId checks name and description, then the
 * spares, then defers to WorkFlowData.Equals. Equals also requires the Id, so identical copies
 * saved under different ids are unequal.
 */
using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class WorkFlow
    {
        [AutoIncrement]
        public long Id { get; set; }

        [Index(Unique = true)]
        public string Name { get; set; }

        public string Description { get; set; }

        public WorkFlowData WorkFlowData { get; set; }

        public long? LongSpare1 { get; set; }

        public long? LongSpare2 { get; set; }

        public string StringSpare1 { get; set; }

        public string StringSpare2 { get; set; }

        public string StringSpare3 { get; set; }

        public bool EqualsIgnoreId(object obj)
        {
            var lhs = obj as WorkFlow;
            if (lhs == null) return false;
            if (Name.Equals(lhs.Name) && (string.Compare(Description, lhs.Description) == 0))
            {
                // Spare strings ignore case, and the nullable longs match only when both are null
                // or both hold the same number, so null against 0 is unequal.
                if (LongSpare1 == lhs.LongSpare1 && LongSpare2 == lhs.LongSpare2 &&
                    string.Compare(StringSpare1, lhs.StringSpare1, true) == 0 &&
                    string.Compare(StringSpare2, lhs.StringSpare2, true) == 0 &&
                    string.Compare(StringSpare3, lhs.StringSpare3, true) == 0)
                    return WorkFlowData.Equals(lhs.WorkFlowData);
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            var lhs = obj as WorkFlow;
            if (lhs == null) return false;
            return (EqualsIgnoreId(lhs)) && (Id == lhs.Id);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
