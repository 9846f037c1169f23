/*
 * Holds the tables an IVR tree run works from: static defaults, dynamic defaults, prompts and the
 * node list. It keeps the references it is given rather than copies, so changes made through these
 * getters, such as those made by IvrChangeConfig, are seen by every holder of the same
 * dictionaries.
 */
using System.Collections.Generic;
using Ivr.Common.IvrConfig;

namespace Ivr.IvrTree
{
    internal class IvrStateMachineConfiguration
    {
        public Dictionary<string, ConfigValueObject> StaticIvrTreeDefaultValues { get { return _staticIvrTreeDefaultValues; } }
        public Dictionary<string, ConfigValueObject> DynamicIvrTreeDefaultValues { get { return _dynamicIvrTreeDefaultValues; } }
        public Dictionary<string, ConfigValueObject> IvrTreePrompts { get { return _ivrTreePrompts; } }
        public List<IvrNode> IvrNodesList{ get { return _ivrNodesList; } }

        private Dictionary<string, ConfigValueObject> _staticIvrTreeDefaultValues;
        private Dictionary<string, ConfigValueObject> _dynamicIvrTreeDefaultValues;
        private Dictionary<string, ConfigValueObject> _ivrTreePrompts;
        private List<IvrNode> _ivrNodesList;

        /// <summary>
        /// The arguments are stored without null checks, so a getter returns exactly what was
        /// passed, null included.
        /// </summary>
        public IvrStateMachineConfiguration(Dictionary<string, ConfigValueObject> staticIvrTreeDefaultValues,
            Dictionary<string, ConfigValueObject> dynamicIvrTreeDefaultValues,
            Dictionary<string, ConfigValueObject> ivrTreePrompts,
            List<IvrNode> ivrNodesList)
        {
            _staticIvrTreeDefaultValues = staticIvrTreeDefaultValues;
            _dynamicIvrTreeDefaultValues = dynamicIvrTreeDefaultValues;
            _ivrTreePrompts = ivrTreePrompts;
            _ivrNodesList = ivrNodesList;
        }
    }
}
