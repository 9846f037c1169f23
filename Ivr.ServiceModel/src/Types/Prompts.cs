/*
 * A list of prompt names plus an enabled flag, compared by value: Equals requires the same count,
 * the same names in the same order and the same IsEnabled.
 */
using System.Collections.Generic;

namespace Ivr.ServiceModel.Types
{
    public class Prompts
    {
        public List<string> PromptNames { get; set; }

        public bool IsEnabled { get; set; }

        public Prompts()
        {
            PromptNames = new List<string>();
        }

        public override bool Equals(object obj)
        {
            var lhs = obj as Prompts;
            if (lhs == null) return false;
            if (PromptNames.Count != lhs.PromptNames.Count) return false;
            for (var i = 0; i < PromptNames.Count; i++)
            {
                // Order matters, so ["a","b"] and ["b","a"] differ at index 0.
                if (!PromptNames[i].Equals(lhs.PromptNames[i])) return false;
            }
            return IsEnabled.Equals(lhs.IsEnabled);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
