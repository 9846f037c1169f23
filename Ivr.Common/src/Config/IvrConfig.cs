/*
 * Defines the IvrGlobal configuration section, which holds call-handling settings such as
 * timeouts, retry limits, prompts and transfer flags. It also defines an attribute that ties each
 * list-typed prompt to the string property that stores it. Prompt lists are kept in the file as
 * ServiceStack.Text JSV text, and each public List<string> prompt converts through a private
 * string property on every get and set. Language and VoiceName fall back to process-wide defaults
 * from SetDefaultLanguage and SetDefaultVoiceName, and throw when neither source has a value.
 * GetDefaultValue extends the base lookup so that prompt lists also resolve.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using Ivr.Common.Extensions;
using Ivr.Common.IvrConfig;
using NLog;
using ServiceStack.Text;

namespace Ivr.Common.Config
{
    /// <summary>
    /// Marks a public prompt list property with the name of the private string property that stores
    /// it; GetDefaultValue looks that name up by reflection.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PromptAttribute : Attribute
    {
        private string _stringPropName;

        public string StringPropName
        {
            get { return _stringPropName; }
        }

        public PromptAttribute(string stringPropName)
        {
            _stringPropName = stringPropName;
        }
    }

    public class IvrGlobalConfig : CustomConfigurationSection
    {
        /// <summary>
        /// Static, so the fallback outlives the new section objects that Refresh creates and is
        /// shared by every instance.
        /// </summary>
        private static string s_defaultLanguage;
        private static string s_defaultVoiceName;

        /// <summary>
        /// Parses JSV list text; for example, "[SilencePrompt]" gives a one-element list containing
        /// SilencePrompt. Text that fails to parse throws, which GetDefaultValue turns into null.
        /// </summary>
        public List<string> ConvertPromptStringToList(string convertToList)
        {
            return convertToList.FromJsv<List<string>>();
        }

        /// <summary>
        /// The reverse of the parse above: a list of A and B is stored as "[A,B]".
        /// </summary>
        public string ConvertPromptListToString(List<string> stringList)
        {
            return stringList.ToJsv();
        }

        public override object GetDefaultValue(string propertyName)
        {
            // A non-null base result wins. Language and VoiceName return "" here because their
            // declared default is an empty string.
            var ret = base.GetDefaultValue(propertyName);
            if (ret != null)
            {
                return ret;
            }

            // The public list properties carry no ConfigurationProperty attribute, so they reach
            // this branch and are resolved through their Prompt attribute.
            var propInfo = GetType().GetProperty(propertyName);
            if (propInfo != null)
            {
                var promptAttribute = Attribute.GetCustomAttribute(propInfo, typeof(PromptAttribute)) as PromptAttribute;
                if (promptAttribute != null)
                {
                    // Needs the non-public flags because the backing string properties are
                    // private.
                    var defaultValueProperty = GetType().GetProperty(promptAttribute.StringPropName, _reflectionNonPublicflags);
                    if (defaultValueProperty != null)
                    {
                        // Reads the backing property's current value rather than its attribute
                        // default, so an overridden prompt returns the configured list.
                        var defaultPromptString = defaultValueProperty.GetValue(this, null) as string;
                        if (defaultPromptString != null)
                        {
                            try
                            {
                                return ConvertPromptStringToList(defaultPromptString);
                            }
                            catch (Exception)
                            {
                                return null;
                            }
                        }
                    }
                }
            }

            return null;
        }

        public void SetDefaultLanguage(string language)
        {
            // Null or empty input is refused, so the getter's fallback is never set to a blank
            // that would still make Language throw.
            if (String.IsNullOrEmpty(language)) throw new ArgumentException("Null/empty default language");
            s_defaultLanguage = language;
        }

        public void SetDefaultVoiceName(string voiceName)
        {
            if (String.IsNullOrEmpty(voiceName)) throw new ArgumentException("Null/empty default voice name");
            s_defaultVoiceName = voiceName;
        }

        [ConfigurationProperty("Language", IsRequired = false, DefaultValue = "")]
        public string Language
        {
            get
            {
                // Precedence is a non-empty value from the file, then the static default,
                // otherwise ConfigurationErrorsException. With no configured value, reading
                // Language before SetDefaultLanguage fails.
                string lang = (string)this["Language"];
                if (!String.IsNullOrEmpty(lang))
                {
                    return lang;
                }

                lang = s_defaultLanguage;
                if (!String.IsNullOrEmpty(lang))
                {
                    return lang;
                }

                throw new ConfigurationErrorsException("Default Language is not set");
            }
            set { this["Language"] = value; }
        }

        [ConfigurationProperty("VoiceName", IsRequired = false, DefaultValue = "")]
        public string VoiceName
        {
            get
            {
                // Uses the same precedence as Language, with s_defaultVoiceName as the fallback.
                string voiceName = (string)this["VoiceName"];
                if (!String.IsNullOrEmpty(voiceName))
                {
                    return voiceName;
                }

                voiceName = s_defaultVoiceName;
                if (!String.IsNullOrEmpty(voiceName))
                {
                    return voiceName;
                }

                throw new ConfigurationErrorsException("Default VoiceName is not set");
            }
            set { this["VoiceName"] = value; }
        }

        [ConfigurationProperty("InterToneTimeout", IsRequired = false, DefaultValue = 4000)]
        public int InterToneTimeout
        {
            get { return (int)this["InterToneTimeout"]; }
            set { this["InterToneTimeout"] = value; }
        }

        [ConfigurationProperty("CompleteTimeOut", IsRequired = false, DefaultValue = 500)]
        public int CompleteTimeOut
        {
            get { return (int)this["CompleteTimeOut"]; }
            set { this["CompleteTimeOut"] = value; }
        }

        /// <summary>
        /// Validate rejects values outside 1000 to 30000; the default 3000 lies inside that range.
        /// </summary>
        [ConfigurationProperty("SilenceTimeOut", IsRequired = false, DefaultValue = 3000)]
        [IntegerValidator(MinValue = 1000, MaxValue = 30000)]
        public int SilenceTimeOut
        {
            get { return (int)this["SilenceTimeOut"]; }
            set { this["SilenceTimeOut"] = value; }
        }

        [ConfigurationProperty("MaximumSilence", IsRequired = false, DefaultValue = 3)]
        public int MaximumSilence
        {
            get { return (int)this["MaximumSilence"]; }
            set { this["MaximumSilence"] = value; }
        }

        /// <summary>
        /// Each get parses the stored text anew, so editing the returned list changes nothing until
        /// the list is assigned back through the setter.
        /// </summary>
        [Prompt("_SilencePrompt_")]
        public List<string> SilencePrompt
        {
            get { return ConvertPromptStringToList(_SilencePrompt_); }
            set { _SilencePrompt_ = ConvertPromptListToString(value); }
        }

        /// <summary>
        /// Backing store for SilencePrompt. Its default is JSV for a list holding the name in
        /// IvrConsts.SilencePromptName.
        /// </summary>
        [ConfigurationProperty("SilencePrompt", IsRequired = false, DefaultValue = "[SilencePrompt]")]
        private string _SilencePrompt_
        {
            get { return (string)this["SilencePrompt"]; }
            set { this["SilencePrompt"] = value; }
        }

        [Prompt("_EscalateSilencePrompt_")]
        public List<string> EscalateSilencePrompt
        {
            get { return ConvertPromptStringToList(_EscalateSilencePrompt_); }
            set { _EscalateSilencePrompt_ = ConvertPromptListToString(value); }
        }

        /// <summary>
        /// Its default list holds IvrConsts.SilenceEscalatedPromptName, whose spelling differs from
        /// this property's name.
        /// </summary>
        [ConfigurationProperty("EscalateSilencePrompt", IsRequired = false, DefaultValue = "[SilenceEscalatedPrompt]")]
        private string _EscalateSilencePrompt_
        {
            get { return (string)this["EscalateSilencePrompt"]; }
            set { this["EscalateSilencePrompt"] = value; }
        }

        [ConfigurationProperty("MaximumNoRecognition", IsRequired = false, DefaultValue = 3)]
        public int MaximumNoRecognition
        {
            get { return (int)this["MaximumNoRecognition"]; }
            set { this["MaximumNoRecognition"] = value; }
        }

        [Prompt("_NoRecognitionPromptString_")]
        public List<string> NoRecognitionPrompt
        {
            get { return ConvertPromptStringToList(_NoRecognitionPromptString_); }
            set { _NoRecognitionPromptString_ = ConvertPromptListToString(value); }
        }

        /// <summary>
        /// Its default list holds IvrConsts.NotRecognizedName. The property name differs from its
        /// configuration key, and the Prompt attribute on NoRecognitionPrompt records the property
        /// name.
        /// </summary>
        [ConfigurationProperty("NoRecognitionPrompt", IsRequired = false, DefaultValue = "[NotRecognized]")]
        private string _NoRecognitionPromptString_
        {
            get { return (string)this["NoRecognitionPrompt"]; }
            set { this["NoRecognitionPrompt"] = value; }
        }

        [Prompt("_EscalateNoRecognitionPrompt_")]
        public List<string> EscalateNoRecognitionPrompt
        {
            get { return ConvertPromptStringToList(_EscalateNoRecognitionPrompt_); }
            set { _EscalateNoRecognitionPrompt_ = ConvertPromptListToString(value); }
        }

        /// <summary>
        /// Its default list holds IvrConsts.EscalatedNotRecognizedName.
        /// </summary>
        [ConfigurationProperty("EscalateNoRecognitionPrompt", IsRequired = false, DefaultValue = "[EscalatedNotRecognized]")]
        private string _EscalateNoRecognitionPrompt_
        {
            get { return (string)this["EscalateNoRecognitionPrompt"]; }
            set { this["EscalateNoRecognitionPrompt"] = value; }
        }

        [ConfigurationProperty("CanBargeIn", IsRequired = false, DefaultValue = true)]
        public bool CanBargeIn
        {
            get { return (bool)this["CanBargeIn"]; }
            set { this["CanBargeIn"] = value; }
        }

        [ConfigurationProperty("PreFlushDtmf", IsRequired = false, DefaultValue = false)]
        public bool PreFlushDtmf
        {
            get { return (bool)this["PreFlushDtmf"]; }
            set { this["PreFlushDtmf"] = value; }
        }

        /// <summary>
        /// The regex accepts exactly one character from 0 to 9, # or *, so "##" or an empty string
        /// fails validation.
        /// </summary>
        [ConfigurationProperty("TerminationTone", IsRequired = false, DefaultValue = "#")]
        [RegexStringValidator("^[0123456789#\\*]$")]
        public string TerminationTone
        {
            get { return (string)this["TerminationTone"]; }
            set { this["TerminationTone"] = value; }
        }

        [ConfigurationProperty("EnableSpeechNumberInput", IsRequired = false, DefaultValue = false)]
        public bool EnableSpeechNumberInput
        {
            get { return (bool)this["EnableSpeechNumberInput"]; }
            set { this["EnableSpeechNumberInput"] = value; }
        }

        [ConfigurationProperty("MusicFileName", IsRequired = false, DefaultValue = "music-default")]
        public string MusicFileName
        {
            get { return (string)this["MusicFileName"]; }
            set { this["MusicFileName"] = value; }
        }

        /// <summary>
        /// Still read from the file and still given a validator, but [Obsolete] keeps it out of
        /// GetConfigurablePropeties.
        /// </summary>
        [Obsolete("Not used. ACD has its own 'alert time'", false)]
        [ConfigurationProperty("CallMaxEstablishTime", IsRequired = false, DefaultValue = 30)]
        [IntegerValidator(MinValue = 0, MaxValue = 120)]
        public int CallMaxEstablishTime
        {
            get { return (int)this["CallMaxEstablishTime"]; }
            set { this["CallMaxEstablishTime"] = value; }
        }

        [ConfigurationProperty("TransferBlind", IsRequired = false, DefaultValue = false)]
        public bool TransferBlind
        {
            get { return (bool)this["TransferBlind"]; }
            set { this["TransferBlind"] = value; }
        }

        /// <summary>
        /// Allowed range is -10 to 10, with 0 as the default.
        /// </summary>
        [ConfigurationProperty("TtsRate", IsRequired = false, DefaultValue = 0)]
        [IntegerValidator(MinValue = -10, MaxValue = 10)]
        public int TtsRate
        {
            get { return (int)this["TtsRate"]; }
            set { this["TtsRate"] = value; }
        }

        /// <summary>
        /// Allowed range is -1 to 100, with -1 as the default, the only negative value the range
        /// admits.
        /// </summary>
        [ConfigurationProperty("AsrConfidence", IsRequired = false, DefaultValue = -1)]
        [IntegerValidator(MinValue = -1, MaxValue = 100)]
        public int AsrConfidence
        {
            get { return (int)this["AsrConfidence"]; }
            set { this["AsrConfidence"] = value; }
        }

        /// <summary>
        /// Allowed range is 5 to 120, with a default of 15.
        /// </summary>
        [ConfigurationProperty("MaxCallOutEstablishTime", IsRequired = false, DefaultValue = 15)]
        [IntegerValidator(MinValue = 5, MaxValue = 120)]
        public int MaxCallOutEstablishTime
        {
            get { return (int)this["MaxCallOutEstablishTime"]; }
            set { this["MaxCallOutEstablishTime"] = value; }
        }

        [ConfigurationProperty("RunOnOutCall", IsRequired = false, DefaultValue = false)]
        public bool RunOnOutCall
        {
            get { return (bool)this["RunOnOutCall"]; }
            set { this["RunOnOutCall"] = value; }
        }

        /// <summary>
        /// Allowed range is 0 to 5000, with a default of 250.
        /// </summary>
        [ConfigurationProperty("DtmfSendInterval", IsRequired = false, DefaultValue = 250)]
        [IntegerValidator(MinValue = 0, MaxValue = 5000)]
        public int DtmfSendInterval
        {
            get { return (int)this["DtmfSendInterval"]; }
            set { this["DtmfSendInterval"] = value; }
        }

        /// <summary>
        /// Allowed range is 1 to 180, with a default of 60.
        /// </summary>
        [ConfigurationProperty("RecordMaxTime", IsRequired = false, DefaultValue = 60)]
        [IntegerValidator(MinValue = 1, MaxValue = 180)]
        public int RecordMaxTime
        {
            get { return (int)this["RecordMaxTime"]; }
            set { this["RecordMaxTime"] = value; }
        }

        [ConfigurationProperty("EnableMenuAmbiguity", IsRequired = false, DefaultValue = false)]
        public bool EnableMenuAmbiguity
        {
            get { return (bool)this["EnableMenuAmbiguity"]; }
            set { this["EnableMenuAmbiguity"] = value; }
        }

        [ConfigurationProperty("ScriptDebuggerPort", IsRequired = false, DefaultValue = 0)]
        public int ScriptDebuggerPort
        {
            get { return (int)this["ScriptDebuggerPort"]; }
            set { this["ScriptDebuggerPort"] = value; }
        }

        [ConfigurationProperty("EnableRingback", IsRequired = false, DefaultValue = false)]
        public bool EnableRingback
        {
            get { return (bool)this["EnableRingback"]; }
            set { this["EnableRingback"] = value; }
        }

        [ConfigurationProperty("NormalizePhoneNumbers", IsRequired = false, DefaultValue = false)]
        public bool NormalizePhoneNumbers
        {
            get { return (bool)this["NormalizePhoneNumbers"]; }
            set { this["NormalizePhoneNumbers"] = value; }
        }

        [ConfigurationProperty("TransferDirectionOutCallToInCall", IsRequired = false, DefaultValue = false)]
        public bool TransferDirectionOutCallToInCall
        {
            get { return (bool)this["TransferDirectionOutCallToInCall"]; }
            set { this["TransferDirectionOutCallToInCall"] = value; }
        }

        [ConfigurationProperty("DoNotAnswer", IsRequired = false, DefaultValue = false)]
        public bool DoNotAnswer
        {
            get { return (bool)this["DoNotAnswer"]; }
            set { this["DoNotAnswer"] = value; }
        }
    }
}
