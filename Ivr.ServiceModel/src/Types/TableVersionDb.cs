/*
 * Stores a CurrentVersionNumber integer as a row with an auto-incremented Id.
 */
using System;

using ServiceStack.DataAnnotations;

namespace Ivr.ServiceModel.Types
{
    public class TableVersionDb
    {
        [AutoIncrement]
        public Int64 Id { get; set; }
        public int CurrentVersionNumber { get; set; }
    }
}
