/*
 * Pairs an error code with its note. The abstract base has a LoadErrors hook that takes a
 * code-to-note dictionary and has an empty body.
 */
using System.Collections.Generic;

namespace F2MHelper
{
    public class AError
    {
        public AError(int code, string note)
        {
            Code = code;
            Note = note;
        }

        public int Code { get; protected set; }

        public string Note { get; protected set; }
    }

    public abstract class AErrors
    {
        #region Errors

        // Load errors.
        protected void LoadErrors(Dictionary<int, string> errors)
        {
        }

        #endregion Errors
    }
}
