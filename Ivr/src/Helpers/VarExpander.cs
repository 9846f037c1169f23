/*
 * Replaces ${name} placeholders in a string with values from a dictionary. Expand first calls
 * ShouldTryExpand, then builds a one-use instance holding the text and map so the regex callback
 * Replacer can look up each captured name; MakeExpandable builds such a placeholder from a name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Rtc.Signaling;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration;

namespace Ivr.Helpers
{
    class VarExpander
    {
        string _unexpanded;
        Dictionary<string, string> _replacements;

        /// <summary>
        /// Captures the word characters between "${" and "}"; for example, "${caller}" yields group
        /// "caller".
        /// </summary>
        static Regex s_varRegex = new Regex(@"\$\{(\w+)\}", RegexOptions.Compiled);

        private VarExpander(string unexpanded, Dictionary<string, string> replacements)
        {
            _unexpanded = unexpanded;
            _replacements = replacements;
        }

        private string ExpandInternal()
        {
            return s_varRegex.Replace(_unexpanded, Replacer);
        }

        private string Replacer(Match match)
        {
            string replacement;
            if (_replacements.TryGetValue(match.Groups[1].Value, out replacement))
                return replacement;

            // Names missing from the map stay as written, so "${x}" remains "${x}".
            return match.Value;
        }

        public static bool ShouldTryExpand(string s)
        {
            // Skips the regex for null, empty, or text without "${".
            return !String.IsNullOrEmpty(s) && s.Contains(@"${");
        }

        public static string Expand(string unexpanded, Dictionary<string, string> replacements)
        {
            if (ShouldTryExpand(unexpanded))
            {
                var varExpander = new VarExpander(unexpanded, replacements);
                return varExpander.ExpandInternal();
            }
            return unexpanded;
        }

        public static string MakeExpandable(string varName)
        {
            return @"${" + varName + "}";
        }
    }
}
