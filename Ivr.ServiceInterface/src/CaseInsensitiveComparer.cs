/*
 * Orders strings by ordinal comparison that ignores case; it is used to sort prompt names.
 */
using System;
using System.Collections.Generic;

namespace Ivr.ServiceInterface
{
    public class CaseInsensitiveComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            return String.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }
    }
}
