/*
 * Holds two static lookup tables that describe IVR configuration. One maps each configuration key
 * name to its value type, flags, friendly name and help text. The other maps each IVR action to a
 * display name, a description and the lists of keys the action requires and accepts. Both tables
 * are built by field initializers when the class is first used, and the change-configuration
 * action takes its optional key list from the public, non-obsolete properties of the global IVR
 * configuration, found by reflection. Verify cross-checks the tables against the action enum,
 * against each other and against the live global configuration, and throws on the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Ivr.Common.Config;

namespace Ivr.Common.IvrConfig
{
    /// <summary>
    /// Everything here is static and is created during type initialization. Because
    /// getAllIvrGlobalConfigKeys reads AppConfig.Instance at that point, the application
    /// configuration must be loadable before any member of this class is first touched. Any
    /// exception thrown while the fields are built reaches callers as a
    /// TypeInitializationException.
    /// </summary>
    public static class IvrConfigMetadata
    {
        #region Data

        /// <summary>
        /// Shared zero-length array for actions that have no mandatory keys, no optional keys, or
        /// neither. It must stay declared above ActionMetadata. C# runs static field initializers
        /// in textual order, so if it were moved below, null would be passed to those entries in
        /// its place.
        /// </summary>
        private static string[] s_emptyList = new string[0];
        /// <summary>
        /// Holds the names of IvrGlobalConfig's own public, non-obsolete instance properties,
        /// captured once during type initialization. It is used as the optional key list of the
        /// ChangeConfig action, so it has the same ordering requirement as s_emptyList: it must be
        /// declared, and therefore filled, before ActionMetadata.
        /// </summary>
        private static string[] s_allIvrConfigKeys = getAllIvrGlobalConfigKeys();

        /// <summary>
        /// Keyed by configuration key name. Each value repeats that name as its first constructor
        /// argument, and Verify throws ArgumentException if the two differ. Lookups use the default
        /// string comparer, so keys are case-sensitive and must be written with the exact spelling
        /// used here, for example "BuisnessHoursDbId", both in ActionMetadata and as
        /// IvrGlobalConfig property names. A duplicate key in this initializer makes Dictionary.Add
        /// throw during type initialization. Flags are combined with |, so one entry can carry
        /// several; SilenceTimeOut, for example, has both Advanced and ErrorHandling.
        /// </summary>
        public static Dictionary<string, IvrConfigValueMetadata> ConfigValueMetadata = new Dictionary<string, IvrConfigValueMetadata>()
        {
            { "NextId", new IvrConfigValueMetadata( "NextId", ConfigValueTypes.StringVal, ConfigValFlags.IvrId | ConfigValFlags.NoDefault, "On success go to", "The NextId value for IVR actions" ) },

            { "MainPrompt", new IvrConfigValueMetadata( "MainPrompt", ConfigValueTypes.StringList, ConfigValFlags.Prompt | ConfigValFlags.NoDefault, "Main Prompt", 
                @"The prompts played when the activity is executed.
A prompt consists of one or more unique prompt identifiers.
Each identifier consists of a unique name and a language.
The prompt name can either be a a file uploaded to system or text that will be played by speech synthesizer.
The text can be a simple text, such as:
""text that will be played by application""
It is possible to add SSML markup to text, for example '<say-as interpret-as=""characters"">test</say-as>'
will be pronounced with each letter separately: 'T', 'E', 'S', 'T'
Multiple values of mixed audio files and TTS text can be specified.") },

            { "MenuChoiceDtmf", new IvrConfigValueMetadata( "MenuChoiceDtmf", ConfigValueTypes.StringDictDict, ConfigValFlags.NoDefault, "DTMF Menu choice",
                @"The menu choice configuration value is made up from a string dictionary of string to string dictionary.
The key value is the user input DTMF key 
The value of the dictionary is another dictionary with the following keys:
NextId – the next node ID. This key value pair is mandatory.
MenuChoiceValue – the value to associate with recognized input. 
For example, if user presses “7” the MenuChoiceValue can the transfer destination, e.g. sip:user@domain. This key value pair is optional.") },
            
            { "MenuChoiceSpeech", new IvrConfigValueMetadata( "MenuChoiceSpeech", ConfigValueTypes.StringDictDict, ConfigValFlags.NoDefault, "Speech Menu choice", @"The menu choice configuration value is made up from a string dictionary of string to string dictionary.
The key value is a comma separated list of words with same meaning. For example ""john,marketing""
The value of the dictionary is another dictionary with the following keys:
NextId – the next node ID. This key value pair is mandatory.
MenuChoiceValue – the value to associate with recognized input. 
For example, if user says 'john' the MenuChoiceValue can be the transfer destination, e.g. sip:user@domain. This key value pair is optional.") },
            
            { "MenuChoiceValue", new IvrConfigValueMetadata( "MenuChoiceValue", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault, "Semantic choice value",
                @"A key inside a MenuChoiceDtmf or MenuChoiceSpeech
The value is the semantic value associated with recognized input.
For example, if user presses “7” the MenuChoiceValue can the transfer destination, e.g. 'sip:ron@domain'.
This key value pair is optional.") },

            { "MenuChoiceFriendlyName", new IvrConfigValueMetadata( "MenuChoiceFriendlyName", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault, "Semantic choice friendly name",
                @"A key inside a MenuChoiceDtmf or MenuChoiceSpeech
The value is the friendly value associated with recognized input. This value can be used by TTS.
For example, if user presses “7” the MenuChoiceValue can the transfer destination, e.g. 'sip:ron@domain'
and the MenuChoiceFriendlyName that can be used by TTS can be 'Ron'.
This key value pair is optional.") },

            { "NumberInputMinLength", new IvrConfigValueMetadata( "NumberInputMinLength", ConfigValueTypes.IntVal, ConfigValFlags.NoDefault, "Minimum number length",
                @"The minimum number of digits in number input.
The result is set to the 'ResultText' session variable.") },

            { "NumberInputMaxLength", new IvrConfigValueMetadata( "NumberInputMaxLength", ConfigValueTypes.IntVal, ConfigValFlags.NoDefault, "Maximum number length",
                @"The maximum number of digits in number input.
The result is set to the 'ResultText' session variable.") },

            { "CanBargeIn", new IvrConfigValueMetadata( "CanBargeIn", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "Barge In", 
                @"Flag indicating whether this prompt can be interrupted by the user. 
When True, recognition begins with the start of the prompt playback. 
When False, recognition begins after the prompt has finished playing.")},

            { "InterToneTimeout", new IvrConfigValueMetadata( "InterToneTimeout", ConfigValueTypes.IntVal, ConfigValFlags.Advanced, "DTMF timeout",
                @"The maximum time to wait between DTMF tones before terminating recognition. Value is in milliseconds.")},
            
            { "CompleteTimeOut", new IvrConfigValueMetadata( "CompleteTimeOut", ConfigValueTypes.IntVal, ConfigValFlags.Advanced, "Speech completion timeout",
                @"The length of silence required following user speech before the speech recognizer finalizes a result. Value is in milliseconds.")},

            { "SilenceTimeOut", new IvrConfigValueMetadata( "SilenceTimeOut", ConfigValueTypes.IntVal, ConfigValFlags.Advanced | ConfigValFlags.ErrorHandling, "Initial silence timeout", 
                @"Maximum time to wait for initial user input. If this time is exceeded then the silence error counter is incremented. Value is in milliseconds.") },

            { "MaximumSilence", new IvrConfigValueMetadata( "MaximumSilence", ConfigValueTypes.IntVal, ConfigValFlags.Advanced | ConfigValFlags.ErrorHandling, "Maximum silence errors", 
                @"The maximum number of silence errors (no user input) allowed.")},

            { "SilencePrompt", new IvrConfigValueMetadata( "SilencePrompt", ConfigValueTypes.StringList, ConfigValFlags.Prompt | ConfigValFlags.Advanced | ConfigValFlags.ErrorHandling, "Silence error prompt", 
                @"The prompts to be played after a silence error.")},

            { "EscalateSilencePrompt", new IvrConfigValueMetadata( "EscalateSilencePrompt",  ConfigValueTypes.StringList, ConfigValFlags.Prompt | ConfigValFlags.Advanced | ConfigValFlags.ErrorHandling, "Escalated silence error prompt", 
                @"The prompts to be played after maximum allowed silence errors")},

            { "MaximumNoRecognition", new IvrConfigValueMetadata( "MaximumNoRecognition", ConfigValueTypes.IntVal, ConfigValFlags.Advanced | ConfigValFlags.ErrorHandling, "Maximum recognition errors", 
                @"The maximum number of recognition errors allowed.")},

            { "NoRecognitionPrompt", new IvrConfigValueMetadata( "NoRecognitionPrompt", ConfigValueTypes.StringList, ConfigValFlags.Prompt | ConfigValFlags.ErrorHandling, "Recognition error prompt", 
                @"The prompts to be played after a recognition error.")},

            { "EscalateNoRecognitionPrompt", new IvrConfigValueMetadata( "EscalateNoRecognitionPrompt", ConfigValueTypes.StringList, ConfigValFlags.Prompt | ConfigValFlags.ErrorHandling, "Escalated recognition error prompt",
                @"The prompts to be played after maximum allowed recognition errors.")},

            { "EnableSpeechNumberInput", new IvrConfigValueMetadata( "EnableSpeechNumberInput", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "Enable speech number input",
                @"Flag indicating whether to allow speech recognition for menu number input, in addition to DTMF input.
If set then the numbers can be spoken by saying each digit.
Note that saying the whole number is not supported.
For example, if the desired number is '142' then 'one four two' is accepted but 'one hundred and forty two' is not accepted.")},

            { "PreFlushDtmf", new IvrConfigValueMetadata( "PreFlushDtmf", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "DTMF Pre-Flush",
                @"Flag indicating whether the DTMF buffer is flushed before recognition starts. 
When False, users can type ahead. If True, any buffered digits are lost. " )},

            { "TerminationTone", new IvrConfigValueMetadata( "TerminationTone", ConfigValueTypes.StringVal, ConfigValFlags.Dtmf, "DTMF termination key", 
                @"A DTMF key that will terminate DTMF recognition immediately") },

            { "SilenceErrorNextId", new IvrConfigValueMetadata( "SilenceErrorNextId", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.IvrId | ConfigValFlags.Advanced | ConfigValFlags.ErrorHandling, 
                "On silence error goto", @"The NextId value in case of MaximumSilence errors.") },

            { "NoRecognitionErrorNextId", new IvrConfigValueMetadata( "NoRecognitionErrorNextId", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.IvrId | ConfigValFlags.Advanced | ConfigValFlags.ErrorHandling, 
                "On no recognition error goto", @"The NextId value in case of MaximumNoRecognition errors.") },

            { "SilenceOrNoRecognitionErrorNextId", new IvrConfigValueMetadata( "SilenceOrNoRecognitionErrorNextId", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.IvrId | ConfigValFlags.Advanced | ConfigValFlags.ErrorHandling, 
                "On silence or no recognition error goto", @"The NextId value in case neither SilenceErrorNextId nor NoRecognitionErrorNextId are defined") },

            { "TransferUri", new IvrConfigValueMetadata( "TransferUri", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault, "Transfer destination", 
                @"The transfer destination of the call. The value must be a valid SIP URI, tel URI or phone number. For example: 'sip:user@domain', 'tel:12345' or '12345'")},

            { "MusicFileName", new IvrConfigValueMetadata( "MusicFileName", ConfigValueTypes.StringVal, ConfigValFlags.MusicFile, "Music file", 
                @"Name of music file played in various IVR scenarios, such as call transfer" )},   

            { "TransferFailNextId", new IvrConfigValueMetadata( "TransferFailNextId", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.IvrId | ConfigValFlags.ErrorHandling, 
                "On transfer fail goto", "Next IVR tree ID in case of transfer failure") },

            { "TransferBlind", new IvrConfigValueMetadata( "TransferBlind", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "Blind transfer", 
                @"If set then transfer is blind (unattended), otherwise the transfer is attended.
Note that if the transfer is blind then IVR does not wait for transfer result, and therefore transfer failures cannot be handled")},

            { "RgsWorkflowDbName", new IvrConfigValueMetadata( "RgsWorkflowDbName", ConfigValueTypes.StringVal, ConfigValFlags.RgsWorkflow | ConfigValFlags.NoDefault, "ACD workflow", "The ACD workflow") },

            { "TtsRate", new IvrConfigValueMetadata( "TtsRate", ConfigValueTypes.IntVal, ConfigValFlags.Advanced, "TTS rate", "The speaking rate of the TTS (SpeechSynthesizer), from -10 through 10") },

            { "HolidaysDbId", new IvrConfigValueMetadata( "HolidaysDbId", ConfigValueTypes.LongVal, ConfigValFlags.Holidays | ConfigValFlags.NoDefault, "Holidays set", "Holidays set" ) },
            { "BuisnessHoursDbId", new IvrConfigValueMetadata( "BuisnessHoursDbId", ConfigValueTypes.LongVal, ConfigValFlags.BusinessHours | ConfigValFlags.NoDefault, "Business hours set", "Business hours set" ) },
            
            { "HolidaysPrompt", new IvrConfigValueMetadata( "HolidaysPrompt", ConfigValueTypes.StringList, ConfigValFlags.Prompt | ConfigValFlags.Advanced | ConfigValFlags.NoDefault, "Holidays prompt", "The prompt that will be played during holidays" ) },
            { "BuisnessHoursPrompt", new IvrConfigValueMetadata( "BuisnessHoursPrompt", ConfigValueTypes.StringList, ConfigValFlags.Prompt | ConfigValFlags.Advanced | ConfigValFlags.NoDefault, "Outside business hours prompt", "The prompt that will be played when outside business hours" ) },
            { "BuisnessHoursHolidaysGeneralPrompt", new IvrConfigValueMetadata( "BuisnessHoursHolidaysGeneralPrompt", ConfigValueTypes.StringList, ConfigValFlags.Prompt | ConfigValFlags.NoDefault, "Office closed prompt", "The prompt that will be played when office is closed due to holiday or outside business hours, and no specific prompt was defined" ) },

            { "BuisnessHoursNextNode", new IvrConfigValueMetadata( "BuisnessHoursNextNode", ConfigValueTypes.StringVal, ConfigValFlags.IvrId | ConfigValFlags.Advanced | ConfigValFlags.NoDefault, "When outside business hours goto", "Next node when outside business hours " ) },
            { "HolidaysNextNode", new IvrConfigValueMetadata( "HolidaysNextNode", ConfigValueTypes.StringVal, ConfigValFlags.IvrId | ConfigValFlags.Advanced | ConfigValFlags.NoDefault, "On holiday goto", "Next node during holidays" ) },
            { "BuisnessHoursHolidaysGeneralNextNode", new IvrConfigValueMetadata( "BuisnessHoursHolidaysGeneralNextNode", ConfigValueTypes.StringVal, ConfigValFlags.IvrId | ConfigValFlags.NoDefault, "When closed goto", "Next node when office is closed due to holiday or outside business hours, and no specific next node was defined" ) },

            { "Language", new IvrConfigValueMetadata( "Language", ConfigValueTypes.StringVal, ConfigValFlags.Language | ConfigValFlags.Advanced, "Speech and voice recognition language", "Speech and voice recognition language. Default value is 'en-US', if installed, otherwise the first installed language will be used." ) },
            { "VoiceName", new IvrConfigValueMetadata( "VoiceName", ConfigValueTypes.StringVal, ConfigValFlags.VoiceName | ConfigValFlags.Advanced, "Speech synthesizer voice name", "Speech synthesizer voice name. Default value is the first installed voice for the configured language." ) },

            { "UserData", new IvrConfigValueMetadata( "UserData", ConfigValueTypes.StringVal, ConfigValFlags.Advanced | ConfigValFlags.NoDefault, "User data", "A placeholder for user data. IVR ignores this key" ) },

            { "AsrConfidence", new IvrConfigValueMetadata( "AsrConfidence", ConfigValueTypes.IntVal, ConfigValFlags.Advanced, "ASR Confidence",
                @"Speech recognition confidence. The speech recognition engine accepts phrases with confidence scores above or equal to this threshold, 
and rejects phrases with confidence scores below this threshold. 
The value -1 causes the engine to use its default value.
A value in the range of 0-100 sets the phrase confidence rejection threshold to the specified value." ) },

            { "NumberInputRegex", new IvrConfigValueMetadata( "NumberInputRegex", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault, "Number Input Regex",
                @"A regular expression of allowed menu number input. For example: '^4(\d{3})$'.
The result is set to the 'ResultText' session variable.
 - The regular expression should not match any single digit menu choice (unless menu ambiguity is enabled).
 - The regular expression must not include the termination tone (if defined).") },            

            { "NumberInputReplaceRegex", new IvrConfigValueMetadata( "NumberInputReplaceRegex", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault, "Regex match replace",
                @"The number input with all regex matches replaced with this specified string. If not specified then the number input is not modified.
The replaced result is set to 'ResultSemantics' session variable.
For example: For a given number input regex of '^4(\d{3})$' and an input of '4123' with a replacement of '8$1',
the 'ResultText' will be set to '4123' and the 'ResultSemantics' will be set to '8123'.") },

            { "ScriptFile", new IvrConfigValueMetadata( "ScriptFile", ConfigValueTypes.StringVal, ConfigValFlags.Script | ConfigValFlags.NoDefault, "Script File", "Script file name" ) },
            { "ScriptFalseNextId", new IvrConfigValueMetadata( "ScriptFalseNextId", ConfigValueTypes.StringVal, ConfigValFlags.IvrId | ConfigValFlags.Advanced | ConfigValFlags.NoDefault, "On script false goto", "Next node if script returns false result for an if/then/else test" ) },
            { "ScriptDebuggerPort", new IvrConfigValueMetadata( "ScriptDebuggerPort", ConfigValueTypes.IntVal, ConfigValFlags.Advanced, "Script debugger port", "V8 debugger port to listen to. A value of zero disables debugging. Note: address is only localhost" ) },
            { "ScriptParameters", new IvrConfigValueMetadata( "ScriptParameters", ConfigValueTypes.StringVal, ConfigValFlags.Advanced | ConfigValFlags.NoDefault, "Script parameters", "A JSON encoded string of parameters to pass to script" ) },

            { "CallOutDestination", new IvrConfigValueMetadata( "CallOutDestination", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault, "Destination to call", "Destination to call. Format is SIP URI, TEL URI or just a phone number" ) },
            { "MaxCallOutEstablishTime", new IvrConfigValueMetadata( "MaxCallOutEstablishTime", ConfigValueTypes.IntVal, ConfigValFlags.Advanced, "Maximum out call establish time in seconds", "Maximum time in seconds to establish a new outgoing call" ) },

            { "ErrorNextId", new IvrConfigValueMetadata( "ErrorNextId", ConfigValueTypes.StringVal, ConfigValFlags.IvrId | ConfigValFlags.ErrorHandling | ConfigValFlags.NoDefault, "On error goto", "Next node if an error occurs in current node" ) },

            { "RunOnOutCall", new IvrConfigValueMetadata( "RunOnOutCall", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "Run this action on out call", "Run this action on out call" ) },

            { "DtmfTones", new IvrConfigValueMetadata( "DtmfTones", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault, @"Comma separated DTMF tones to send. Add extra comma for one second delay",@"Comma separated DTMF tones to send. Add extra comma for one second delay.
For example '1,,,2,3' will send '1', wait two seconds, send '2' and send '3'.
" ) },
            { "DtmfSendInterval", new IvrConfigValueMetadata( "DtmfSendInterval", ConfigValueTypes.IntVal, ConfigValFlags.Advanced, "Time in milliseconds to wait after each DTMF send", "Time in milliseconds to wait after each DTMF send. This time is in addition to delay time defined in the DTMF tones string" ) },

            { "RecordMaxTime", new IvrConfigValueMetadata( "RecordMaxTime", ConfigValueTypes.IntVal, ConfigValFlags.Advanced, "Maximum time in seconds for a recording", "Maximum time in seconds for a recording" ) },

            { "EnableMenuAmbiguity", new IvrConfigValueMetadata( "EnableMenuAmbiguity", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "Enable menu ambiguity",
                @"If true then a number input can begin with one of the menu choice values.
This implies that a menu choice is not identified immediately (IVR cannot know if input '1' is a menu choice or the 
beginning of the '123' number).
" ) },

            { "EnableRingback", new IvrConfigValueMetadata( "EnableRingback", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "Enable ringback indication", "Flag indicating whether IVR should send a SIP 180 Ringing indication for an incoming call before answering it." ) },

            { "AcdExitKey1", new IvrConfigValueMetadata( "AcdExitKey1", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.Advanced | ConfigValFlags.Dtmf, "ACD DTMF exit key #1", "A DTMF key that exits the ACD node waiting for agent and continues to next specified node" ) },
            { "AcdExitKey2", new IvrConfigValueMetadata( "AcdExitKey2", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.Advanced | ConfigValFlags.Dtmf, "ACD DTMF exit key #2", "A DTMF key that exits the ACD node waiting for agent and continues to next specified node" ) },
            { "AcdExitKey3", new IvrConfigValueMetadata( "AcdExitKey3", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.Advanced | ConfigValFlags.Dtmf, "ACD DTMF exit key #3", "A DTMF key that exits the ACD node waiting for agent and continues to next specified node" ) },

            { "NormalizePhoneNumbers", new IvrConfigValueMetadata( "NormalizePhoneNumbers", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "Normalize phone numbers", 
                @"Flag indicating whether IVR should normalize phone numbers before transfer. Should be used only to overcome mediation server bug 
in case IVR endpoint is assigned a *USER* normalization rules policy" ) },

            { "AcdExitNextNode1", new IvrConfigValueMetadata( "AcdExitNextNode1", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.IvrId | ConfigValFlags.Advanced, "ACD exit next node #1", "The next node to continue when the ACD exit key was pressed" ) },
            { "AcdExitNextNode2", new IvrConfigValueMetadata( "AcdExitNextNode2", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.IvrId | ConfigValFlags.Advanced, "ACD exit next node #2", "The next node to continue when the ACD exit key was pressed" ) },
            { "AcdExitNextNode3", new IvrConfigValueMetadata( "AcdExitNextNode3", ConfigValueTypes.StringVal, ConfigValFlags.NoDefault | ConfigValFlags.IvrId | ConfigValFlags.Advanced, "ACD exit next node #3", "The next node to continue when the ACD exit key was pressed" ) },

            { "TransferDirectionOutCallToInCall", new IvrConfigValueMetadata( "TransferDirectionOutCallToInCall", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "Transfer direction: out to in call (true)/in to out call (false)", 
                @"Flag indicating transfer direction to connect an incoming call with an outgoing call.
If true then a transfer is sent to the outgoing call, if false then a transfer is sent to the incoming call" ) },

            { "DoNotAnswer", new IvrConfigValueMetadata( "DoNotAnswer", ConfigValueTypes.BoolVal, ConfigValFlags.Advanced, "Do not answer incoming call",
                @"If set the IVR will not answer incoming call in first answer node, and continue to next node.
Call should optionally be answered in another accept node (with this flag disabled)") },
        };

        /// <summary>
        /// Each entry gives an action a friendly name, a description, the keys that must be set and
        /// the keys that may be set. All keys are plain strings that must also be keys of
        /// ConfigValueMetadata. Nothing checks this at construction; Verify checks it later. For
        /// example, Transfer requires TransferUri and accepts TransferFailNextId, TransferBlind and
        /// NormalizePhoneNumbers. ChangeConfig takes s_allIvrConfigKeys as its optional list, so
        /// adding a public property to IvrGlobalConfig adds an optional key here, and Verify then
        /// requires a matching ConfigValueMetadata entry for it.
        /// </summary>
        public static Dictionary<IvrActions, IvrNodeConfigMetadata> ActionMetadata = new Dictionary<IvrActions, IvrNodeConfigMetadata>()
        {
            { IvrActions.Accept,  new IvrNodeConfigMetadata( "Answer", "Answer incoming call", new string[] { "NextId" }, new string[] { "EnableRingback", "DoNotAnswer" } ) },

            { IvrActions.Disconnect, new IvrNodeConfigMetadata( "Hangup", "Hangup and terminate IVR", s_emptyList, new string[] { "RunOnOutCall", "NextId" } ) },

            { IvrActions.Menu, new IvrNodeConfigMetadata( "IVR Menu", 
@"Play a prompt and and recognize a DTMF or speech answer.
The answer can be one of: 
1. A single DTMF digit or single spoken word as an answer choice
2. A number input from user. The number cannot begin with one of the number choices. 
The number can be input by DTMF keys, with an optional DTMF terminator, or by speech.
When speech is used then current implementation requires dictating each digit separately
(For example, instead of ""twenty three"", user must say ""two three"").
This menu can be used for input like:
""If you know your party's' extension enter followed by '#' or say it now, otherwise say your desired department or name. 
 For marketing enter '1' or say 'marketing' or 'John',
 for sales press '2' or say 'sales' or 'Ron', for the operator press '0' or say 'operator'",
                  
                  new string[] { "MainPrompt" },
                  
                  new string[] { "NextId", "Language", "VoiceName", "MenuChoiceDtmf", "MenuChoiceSpeech", "NumberInputMinLength", "NumberInputMaxLength", 
                      "TerminationTone", "MaximumSilence", "MaximumNoRecognition", "PreFlushDtmf", "SilenceTimeOut", "CompleteTimeOut", "InterToneTimeout",
                      "CanBargeIn", "NumberInputRegex", "NumberInputReplaceRegex", "AsrConfidence", "EnableSpeechNumberInput",
                      "NoRecognitionPrompt", "SilencePrompt", "EscalateNoRecognitionPrompt", "EscalateSilencePrompt", 
                      "SilenceOrNoRecognitionErrorNextId", "SilenceErrorNextId", "NoRecognitionErrorNextId", "TtsRate",
                      "TransferBlind", "RunOnOutCall", "EnableMenuAmbiguity", "NormalizePhoneNumbers" } ) },

            { IvrActions.Transfer, new IvrNodeConfigMetadata( "Transfer call", 
@"Transfer a call.
Note: - If transfer is successful then IVR is terminated.
      - If transfer fails then IVR continues with TransferFailNextId is supplied, otherwise it terminates.",
 
 
                new string[] { "TransferUri" }, new string[] { "TransferFailNextId", "TransferBlind", "NormalizePhoneNumbers" } ) },

            { IvrActions.PlayPrompt, new IvrNodeConfigMetadata( "Play prompt(s)", "Play prompt(s).",
                new string[] { "MainPrompt", "NextId" },
                new string[] { "Language", "VoiceName", "TtsRate", "RunOnOutCall" } ) },


            { IvrActions.Rgs, new IvrNodeConfigMetadata( "ACD (Automatic Call Distributor)", 
@"Route calls to Automatic Call Distributor that distributes the calls to groups of agents.
Note: - Most ACD parameters (queue, group, etc.) are set by custom GUI and API",
            
            new string[] { "RgsWorkflowDbName"  },
            new string[] { "AcdExitKey1", "AcdExitKey2", "AcdExitKey3", "AcdExitNextNode1", "AcdExitNextNode2", "AcdExitNextNode3", 
                "TransferDirectionOutCallToInCall" }) },

            { IvrActions.CheckHolidayBH, new IvrNodeConfigMetadata( "Check holiday and business hours", "Check if current time is a holiday or non-working time and optionally plays a prompt then continues flow accordingly.",
                new string[] { "NextId" }, 
                new string[] { "Language", "VoiceName", "HolidaysPrompt", "BuisnessHoursPrompt", "BuisnessHoursHolidaysGeneralPrompt", 
                    "HolidaysDbId", "BuisnessHoursDbId", "HolidaysNextNode", "BuisnessHoursNextNode", "BuisnessHoursHolidaysGeneralNextNode" } ) },

            { IvrActions.ChangeConfig, new IvrNodeConfigMetadata( "Change IVR configuration", "Change IVR runtime configuration, for example the runtime language.",
                new string[] { "NextId" }, s_allIvrConfigKeys) },

            { IvrActions.Script, new IvrNodeConfigMetadata( "Run a script", "Run a script", new string[] { "ScriptFile", "NextId"},
                new string[] { "ScriptFalseNextId", "ErrorNextId", "ScriptParameters", "RunOnOutCall", "ScriptDebuggerPort" }) },
            
            { IvrActions.CallOut, new IvrNodeConfigMetadata( "Call a given destination", "Call a given destination", new string[] { "CallOutDestination", "NextId" },
                new string[] { "MaxCallOutEstablishTime", "ErrorNextId" }) },

            { IvrActions.Connect, new IvrNodeConfigMetadata( "Connect the incoming and outgoing calls", "Connect the incoming and outgoing calls", s_emptyList,
                new string[] { "TransferDirectionOutCallToInCall" } ) },

            { IvrActions.SendDtmf, new IvrNodeConfigMetadata( "Send DTMF tones", "Send DTMF tones", new string[] { "DtmfTones", "NextId" }, new string[] { "DtmfSendInterval", "RunOnOutCall", "ErrorNextId" } ) },

            { IvrActions.Record, new IvrNodeConfigMetadata( "Record a message", "Record a message", new string[] { "NextId" }, new string[] { "RunOnOutCall", "RecordMaxTime", "TerminationTone", "ErrorNextId" } ) },

            { IvrActions.TempDevel1, new IvrNodeConfigMetadata( "TempDevel1", "TempDevel1", s_emptyList, s_emptyList ) },
            { IvrActions.TempDevel2, new IvrNodeConfigMetadata( "TempDevel2", "TempDevel2", s_emptyList, s_emptyList ) },
            { IvrActions.TempDevel3, new IvrNodeConfigMetadata( "TempDevel3", "TempDevel3", s_emptyList, s_emptyList ) },
            { IvrActions.TempDevel4, new IvrNodeConfigMetadata( "TempDevel4", "TempDevel4", s_emptyList, s_emptyList ) },
        };

        #endregion Data

        #region Methods

        /// <summary>
        /// Throws on the first inconsistency it finds and returns normally only when every check
        /// passes, so callers see at most one problem per call. The checks run in two phases. The
        /// first phase checks each IvrActions member except Invalid against ActionMetadata and
        /// ConfigValueMetadata. The second checks each ConfigValueMetadata entry against its own
        /// key and against AppConfig.Instance.IvrGlobalConfig. Calling this method also runs the
        /// class's type initialization if that has not happened yet.
        /// </summary>
        public static void Verify()
        {
            // The loop is driven by the enum rather than by the dictionary, so an action with no
            // entry is caught. Enum.GetValues returns the members sorted by numeric value, so that
            // order decides which missing entry is reported first.
            foreach (IvrActions action in Enum.GetValues(typeof(IvrActions)))
            {
                // Invalid is the only member allowed to have no metadata. Every other member, the
                // TempDevel ones included, needs an entry.
                if (action == IvrActions.Invalid)
                {
                    continue;
                }

                IvrNodeConfigMetadata actionMetadata;
                // TryGetValue is used instead of the indexer so that the exception below can name
                // the missing action. The indexer would throw a KeyNotFoundException without that
                // detail.
                if (!ActionMetadata.TryGetValue(action, out actionMetadata))
                {
                    throw new KeyNotFoundException(string.Format("Action key '{0}' not found in ActionMetadata", action));
                }

                // A null key list would make the foreach loops below throw NullReferenceException;
                // this check catches it first and names the action. Empty arrays such as
                // s_emptyList pass. An empty friendly name or description fails, so clearing the
                // "TempDevel1" text, for example, would make this throw.
                if (string.IsNullOrEmpty(actionMetadata.FriendlyName) || string.IsNullOrEmpty(actionMetadata.Description) ||
                    actionMetadata.MandatoryConfig == null || actionMetadata.OptionalConfig == null)
                {
                    // ArgumentNullException treats a single string argument as the parameter name.
                    // The action text therefore ends up in ParamName and appears inside the
                    // generated message.
                    throw new ArgumentNullException("null/empty property for action: " + action.ToString());
                }

                // Only the presence of each mandatory key in ConfigValueMetadata is checked, not
                // its value type or flags. The looked-up metadata is discarded. For example,
                // Menu's "MainPrompt" passes as long as that exact string is a key.
                foreach (string mandatoryConfigKey in actionMetadata.MandatoryConfig)
                {
                    IvrConfigValueMetadata mandatoryConfigValMetadata;
                    if (!ConfigValueMetadata.TryGetValue(mandatoryConfigKey, out mandatoryConfigValMetadata))
                    {
                        // The action is formatted by its enum name, so a failure reads, for
                        // example, "IVR config key 'TransferUri' is mandatory in 'Transfer' but
                        // not found in ConfigValueMetadata".
                        throw new KeyNotFoundException(string.Format("IVR config key '{0}' is mandatory in '{1}' but not found in ConfigValueMetadata",
                            mandatoryConfigKey, action));
                    }
                }

                // Applies the same presence test to optional keys. For ChangeConfig this covers
                // every name in s_allIvrConfigKeys, which ties IvrGlobalConfig's declared
                // properties to ConfigValueMetadata: each public, non-obsolete property there
                // needs an entry in that dictionary, or this loop throws.
                foreach (string optionalConfigKey in actionMetadata.OptionalConfig)
                {
                    IvrConfigValueMetadata optionalConfigValMetadata;
                    if (!ConfigValueMetadata.TryGetValue(optionalConfigKey, out optionalConfigValMetadata))
                    {
                        throw new KeyNotFoundException(string.Format("IVR config key '{0}' is optional in '{1}' but not found in ConfigValueMetadata",
                            optionalConfigKey, action));
                    }
                }
            }

            // The property list is fetched once and reused for every entry below, and this phase
            // only reads values through it. It comes from IvrGlobalConfig's
            // GetConfigurablePropeties, separately from the reflection in
            // getAllIvrGlobalConfigKeys that builds ChangeConfig's key list.
            PropertyInfo[] allIvrConfigValues = AppConfig.Instance.IvrGlobalConfig.GetConfigurablePropeties();
            // Covers every entry in ConfigValueMetadata, including entries that no action
            // references.
            foreach (KeyValuePair<string, IvrConfigValueMetadata> configValPairing in ConfigValueMetadata)
            {
                // The dictionary key and the KeyName stored in its value must be the same string,
                // and != compares them case-sensitively. For example, key "CanBargeIn" with
                // KeyName "CanBargein" throws here.
                if (configValPairing.Key != configValPairing.Value.KeyName)
                {
                    throw new ArgumentException(string.Format("ConfigValueMetadata key: '{0}' != Value.KeyName: '{1}'",
                        configValPairing.Key, configValPairing.Value.KeyName));
                }

                // found stays false both when no property has the key's name and when one exists
                // but holds null, so both cases lead to the same exception.
                bool found = false;
                // Only entries that report a default are matched against the global configuration.
                // Entries without one need no property there, whatever their name.
                if (configValPairing.Value.HasDefaultValue)
                {
                    // Finds the property by exact name with a linear scan, which costs one pass
                    // over the property list for each entry that has a default.
                    foreach (PropertyInfo pi in allIvrConfigValues)
                    {
                        if (pi.Name == configValPairing.Key)
                        {
                            // Here a default means that the property's current value on the shared
                            // AppConfig.Instance.IvrGlobalConfig is not null. A non-nullable
                            // value-type property, such as an int or a bool, boxes to a non-null
                            // object, so for those only the property's existence is actually
                            // tested. Reference-type and Nullable properties fail here when unset.
                            if (pi.GetValue(AppConfig.Instance.IvrGlobalConfig, null) == null)
                            {
                                // Breaking with found still false sends a null value to the
                                // exception below instead of continuing the search.
                                break;
                            }

                            found = true;
                            break;
                        }
                    }
                                       
                    // Example: if the entry for "CanBargeIn" reports a default but IvrGlobalConfig
                    // has no property of that name, or that property holds null, this throws.
                    if (!found)
                    {
                        throw new ArgumentException(string.Format("ConfigValueMetadata key: '{0}' should have a default value, but it wasn't found", configValPairing.Key));
                    }
                }
            }
        }

        /// <summary>
        /// Builds the optional key list for ChangeConfig. It runs once, from the s_allIvrConfigKeys
        /// initializer, during type initialization.
        /// </summary>
        private static string[] getAllIvrGlobalConfigKeys()
        {
            IvrGlobalConfig ivrGlobalConfig = AppConfig.Instance.IvrGlobalConfig;
            // DeclaredOnly limits the result to properties declared on IvrGlobalConfig itself, so
            // properties inherited from a base class are left out. Static and non-public
            // properties are excluded by the other flags. Reflection does not promise an order, so
            // nothing should rely on the order of the resulting key list.
            PropertyInfo[] allProperties = typeof(IvrGlobalConfig).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            // The capacity is the full property count, which is an upper bound because obsolete
            // properties are dropped below.
            List<string> configKeys = new List<string>(allProperties.Count());
            foreach (PropertyInfo property in allProperties)
            {
                // Attribute.GetCustomAttribute returns null when the attribute is absent, so only
                // properties without [Obsolete] are kept. Marking a property obsolete therefore
                // removes it from ChangeConfig's keys and also lifts Verify's requirement that it
                // have a ConfigValueMetadata entry.
                if (Attribute.GetCustomAttribute(property, typeof(ObsoleteAttribute)) == null)
                {
                    // Stores the bare property name, which must exactly match a
                    // ConfigValueMetadata key for Verify to pass. For example, a property
                    // "TtsRate" matches the "TtsRate" entry.
                    configKeys.Add(property.Name);
                }
            }

            // Returns a new array that ActionMetadata holds by reference as ChangeConfig's
            // optional list. If no property qualifies, the array is empty and ChangeConfig accepts
            // no optional keys.
            return configKeys.ToArray();
        }

        #endregion Methods
    }
}
