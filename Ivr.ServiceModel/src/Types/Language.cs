/*
 * Language and Voice each hold a set of names and a DownloadUrl. Their constructors create empty
 * sets so adds work at once, and duplicate names collapse. LanguageExtended carries IsTTS and IsSR
 * flags for one Name.
 */
using System.Collections.Generic;

namespace Ivr.ServiceModel.Types
{
    public class Language
    {
        public HashSet<string> Languages { get; set; }
        public string DownloadUrl { get; set; }
        public Language()
        {
            Languages = new HashSet<string>();
        }
    }

    public class Voice
    {
        public HashSet<string> Voices { get; set; }
        public string DownloadUrl { get; set; }
        public Voice()
        {
            Voices = new HashSet<string>();
        }
    }

    public class LanguageExtended
    {
        public string Name { get; set; }
        public bool IsTTS { get; set; }
        public bool IsSR { get; set; }
    }
}
