/*
 * Describes one IVR node: a display name, a description, and the names of the config keys it
 * requires and those it accepts optionally.
 */
using System;

namespace Ivr.Common.IvrConfig
{
    public class IvrNodeConfigMetadata
    {
        private String _friendlyName;
        private String _description;
        private String[] _mandatoryConfig;
        private String[] _optionalConfig;

        public String FriendlyName { get { return _friendlyName; } }
        public String Description { get { return _description; } }
        /// <summary>
        /// Both getters return the stored arrays themselves, so a change to an element is visible
        /// to every holder of this instance.
        /// </summary>
        public String[] MandatoryConfig { get { return _mandatoryConfig; } }
        public String[] OptionalConfig { get { return _optionalConfig; } }

        public IvrNodeConfigMetadata(String friendlyName, String description, String[] mandatoryConfig, String[] optionalConfig)
        {
            _friendlyName = friendlyName;
            _description = description;
            _mandatoryConfig = mandatoryConfig;
            _optionalConfig = optionalConfig;
        }
    }
}
