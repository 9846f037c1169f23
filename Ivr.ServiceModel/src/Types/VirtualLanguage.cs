/*
 * Stores a language entry as an OrmLite row with an auto-increment Id, a required unique Name and
 * a Description. EqualsIgnoreId compares name and description case-sensitively, treating two nulls
 * as equal, and Equals also requires the Ids to match.
 */
using System.ComponentModel.DataAnnotations;
using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class VirtualLanguage
    {
        [AutoIncrement]
        public long Id { get; set; }

        [Index(Unique = true)]
        [Required]
        public string Name { get; set; }

        public string Description { get; set; }


        public bool EqualsIgnoreId(object obj)
        {
            var lhs = obj as VirtualLanguage;
            if (lhs == null) return false;
            return (string.Compare(Name, lhs.Name) == 0) &&
                   (string.Compare(Description, lhs.Description) == 0);
        }

        public override bool Equals(object obj)
        {
            var lhs = obj as VirtualLanguage;
            if (lhs == null) return false;
            return (EqualsIgnoreId(lhs)) && (Id == lhs.Id);
        }
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }

}
