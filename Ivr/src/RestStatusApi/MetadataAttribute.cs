using System;

namespace Ivr.RestStatusApi
{
    /// <summary>
    /// Property metadata for GUI generation
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    class MetadataAttribute : Attribute
    {
        /// <summary>
        /// Property type: int, bitmask, enum, hex, formatted, bool
        /// </summary>        
        private string _type;
        /// <summary>
        /// Type has no setter, so it cannot be given in an attribute declaration. Only SetType
        /// assigns it, and it stays null until then.
        /// </summary>
        public string Type
        {
            get { return _type; }
        }

        /// <summary>
        /// Property friendly name
        /// </summary>
        public string FriendlyName { get; set; }

        /// <summary>
        /// Property tool tip comment
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Setter for property type
        /// </summary>
        /// <param name="type">Type: int, bitmask, enum, hex, formatted, bool</param>
        public void SetType(string type)
        {
            // The value is stored as given, without any check against the listed kinds.
            _type = type;
        }

        /// <summary>
        /// Indicates the field is for debug purposes
        /// </summary>
        public bool IsDebug { get; set; }
    }
}
