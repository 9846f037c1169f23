/*
 * Describes one configuration key: its name, value type, flag set, display name and description,
 * all fixed by the constructor and exposed only through getters. The Is* properties and HasFlag
 * test bits of the flag set, to classify the key. SystemValue reads the key's current value from
 * the global configuration, unless the key is flagged NoDefault. The ValType stored here is not
 * compared with the value that comes back.
 */
using System;

namespace Ivr.Common.IvrConfig
{
    public class IvrConfigValueMetadata
    {
        private String _keyName;
        private ConfigValueTypes _valType;
        private ConfigValFlags _flags;
        private String _friendlyName;
        private String _description;

        public String KeyName { get { return _keyName; } }
        public ConfigValueTypes ValType { get { return _valType; } }
        public ConfigValFlags Flags { get { return _flags; } }
        public String FlagsText { get { return _flags.ToString(); } }
        public String FriendlyName { get { return _friendlyName; } }
        public String Description { get { return _description; } }
        /// <summary>
        /// Nothing is cached, so each read queries the AppConfig singleton again and reflects the
        /// global configuration as it is at that moment. Keys flagged NoDefault always yield null
        /// without touching it.
        /// </summary>
        public Object SystemValue 
        { 
            get 
            {
                if ((_flags & ConfigValFlags.NoDefault) == 0)
                {
                    return Config.AppConfig.Instance.IvrGlobalConfig.GetValue(_keyName);
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns true only when every bit of flag is set, so a combined flag needs all of its
        /// parts. A flag with no bits set always returns true.
        /// </summary>
        public bool HasFlag(ConfigValFlags flag)
        {
            return (_flags & flag) == flag;
        }

        /// <summary>
        /// Uses the same test as SystemValue, so SystemValue returns null only for keys where this
        /// is false.
        /// </summary>
        public bool HasDefaultValue { get { return ((_flags & ConfigValFlags.NoDefault) == 0); } }
        public bool IsPrompt { get { return ((_flags & ConfigValFlags.Prompt) == ConfigValFlags.Prompt); } }
        public bool IsIvrId { get { return ((_flags & ConfigValFlags.IvrId) == ConfigValFlags.IvrId); } }
        public bool IsMusicFile { get { return ((_flags & ConfigValFlags.MusicFile) == ConfigValFlags.MusicFile); } }
        public bool IsLanguage { get { return ((_flags & ConfigValFlags.Language) == ConfigValFlags.Language); } }
        public bool IsVoiceName { get { return ((_flags & ConfigValFlags.VoiceName) == ConfigValFlags.VoiceName); } }
        public bool IsErrorHandling { get { return ((_flags & ConfigValFlags.ErrorHandling) == ConfigValFlags.ErrorHandling); } }
        public bool IsAdvanced { get { return ((_flags & ConfigValFlags.Advanced) == ConfigValFlags.Advanced); } }
        public bool IsRgsWorkflow { get { return ((_flags & ConfigValFlags.RgsWorkflow) == ConfigValFlags.RgsWorkflow); } }
        public bool IsHolidays { get { return ((_flags & ConfigValFlags.Holidays) == ConfigValFlags.Holidays); } }
        public bool IsBusinessHours { get { return ((_flags & ConfigValFlags.BusinessHours) == ConfigValFlags.BusinessHours); } }
        public bool IsFtmf { get { return ((_flags & ConfigValFlags.Dtmf) == ConfigValFlags.Dtmf); } }
        public bool IsDtmf { get { return ((_flags & ConfigValFlags.Dtmf) == ConfigValFlags.Dtmf); } }
        public bool IsScript { get { return ((_flags & ConfigValFlags.Script) == ConfigValFlags.Script); } }

        /// <summary>
        /// Arguments are stored as given, with no validation or checking against other metadata.
        /// </summary>
        public IvrConfigValueMetadata(String name, ConfigValueTypes valType, ConfigValFlags flags, String friendlyName, String description)
        {
            _keyName = name;
            _valType = valType;
            _flags = flags;
            _friendlyName = friendlyName;
            _description = description;
        }
    }
}
