/*
 * Stores one prompt as an OrmLite row with an auto-increment Id and a unique index on the derived
 * LangName, so each name may appear only once per language, regardless of case. Comparison runs in
 * stages: name and description, then type, text and language, then the spare columns, and finally
 * the nested PromptData. Equals also requires the Id.
 */
using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class TablePrompt
    {
        [AutoIncrement]
        public long Id { get; set; }

        [Index(Unique = true)]
        public string LangName
        {
            // Lower-cases both parts before joining them; for example, Language "ENG" and Name
            // "Welcome" give "eng/welcome", so "Welcome" and "welcome" in one language produce the
            // same index key.
            get { return Language.ToLower() + "/" + Name.ToLower(); }    
        }

        /// <summary>Name of the prompt.</summary>
        public string Name { get; set; }

        /// <summary>Description of the prompt.</summary>
        public string Description { get; set; }

        /// <summary>Type of the prompt object.</summary>
        public PType Type { get; set; }

        public string Text { get; set; }

        /// <summary>Lanuage short name (e.g: eng, heb, ind).</summary>
        public string Language { get; set; }

        public long? LongSpare1 { get; set; }

        public long? LongSpare2 { get; set; }

        public string StringSpare1 { get; set; }

        public string StringSpare2 { get; set; }

        public string StringSpare3 { get; set; }

        public PromptData Data { get; set; }

 
        public bool EqualsIgnoreId(object obj)
        {
            var lhs = obj as TablePrompt;
            if (lhs == null) return false;
            if (Name.Equals(lhs.Name) && (string.Compare(Description, lhs.Description) == 0))
            {
                // Language is compared case-sensitively here although LangName lower-cases it, so
                // "ENG" and "eng" are unequal yet share an index key.
                if (Type.Equals(lhs.Type) && (string.Compare(Text, lhs.Text) == 0) &&
                    string.Compare(Language, lhs.Language) == 0)
                {
                    // The final step defers to PromptData.Equals, which is true for any non-null
                    // PromptData, so it fails only when lhs.Data is null.
                    if (LongSpare1 == lhs.LongSpare1 && LongSpare2 == lhs.LongSpare2 &&
                        string.Compare(StringSpare1, lhs.StringSpare1, true) == 0 &&
                        string.Compare(StringSpare2, lhs.StringSpare2, true) == 0 &&
                        string.Compare(StringSpare3, lhs.StringSpare3, true) == 0)
                        return Data.Equals(lhs.Data);
                }
            }
            return false;
        }

        public override bool Equals(object obj)
        {
            var lhs = obj as TablePrompt;
            if (lhs == null) return false;
            return (EqualsIgnoreId(lhs)) && (Id == lhs.Id);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
