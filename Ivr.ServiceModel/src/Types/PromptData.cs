/*
 * Field-less prompt payload whose Equals returns true for any other PromptData and false for null
 * or other types.
 */
namespace Ivr.ServiceModel.Types
{
    public class PromptData
    {
        public override bool Equals(object obj)
        {
            var lhs = obj as PromptData;
            if (lhs == null) return false;
            return true;
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
