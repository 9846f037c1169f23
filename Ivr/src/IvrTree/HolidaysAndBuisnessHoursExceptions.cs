/*
 * Defines a serializable exception type with message and serialization constructors; it adds no
 * fields of its own, so GetObjectData only passes through to the base class.
 */
using System;
using System.Runtime.Serialization;
using System.Security.Permissions;

namespace Ivr.IvrTree
{
    [Serializable]
    internal class HolidaysAndBuisnessHoursExceptions : Exception
    {
        public HolidaysAndBuisnessHoursExceptions()
        {
        }

        public HolidaysAndBuisnessHoursExceptions(string message) : base(message)
        {
        }

        public HolidaysAndBuisnessHoursExceptions(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        /// <summary>
        /// The demand requires callers to hold serialization-formatter permission before the
        /// exception's data is written.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
        }
    }
}
