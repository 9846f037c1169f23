/*
 * String constants that name IVR configuration keys, grouped by feature: menu choices, number
 * input, timeouts, error prompts, transfer, RGS, language and voice, holidays and business hours,
 * ASR, scripts, call out, DTMF, recording, ringback and ACD exits. The text of every constant
 * equals its field name.
 */
namespace Ivr.Common.IvrConfig
{
    public static class IvrConfigKeys
    {
        /// <summary>
        /// These are const, so their text is copied into each calling assembly at build time. After
        /// a value changes, those callers must be rebuilt before they see the new text.
        /// </summary>
        public const string NextId = "NextId";

        public const string MainPrompt = "MainPrompt";

        public const string MenuChoiceDtmf = "MenuChoiceDtmf";
        public const string MenuChoiceSpeech = "MenuChoiceSpeech";
        public const string MenuChoiceValue = "MenuChoiceValue";
        public const string MenuChoiceFriendlyName = "MenuChoiceFriendlyName";

        //EnterNumber
        public const string NumberInputMinLength = "NumberInputMinLength";
        public const string NumberInputMaxLength = "NumberInputMaxLength";

        public const string CompleteTimeOut = "CompleteTimeOut";
        public const string InterToneTimeout = "InterToneTimeout";

        public const string SilenceTimeOut = "SilenceTimeOut";

        public const string CanBargeIn = "CanBargeIn";
        public const string EnableSpeechNumberInput = "EnableSpeechNumberInput";

        //Error Prompts

        public const string MaximumNoRecognition = "MaximumNoRecognition";
        public const string NoRecognitionPrompt = "NoRecognitionPrompt";
        public const string EscalateNoRecognitionPrompt = "EscalateNoRecognitionPrompt";


        public const string MaximumSilence = "MaximumSilence";
        public const string SilencePrompt = "SilencePrompt";
        public const string EscalateSilencePrompt = "EscalateSilencePrompt";

        public const string PreFlushDtmf = "PreFlushDtmf";
        public const string TerminationTone = "TerminationTone";

        /// <summary>
        /// Silence, no recognition, and the combined silence-or-no-recognition case each have their
        /// own distinct key text.
        /// </summary>
        public const string SilenceErrorNextId = "SilenceErrorNextId";
        public const string NoRecognitionErrorNextId = "NoRecognitionErrorNextId";
        public const string SilenceOrNoRecognitionErrorNextId = "SilenceOrNoRecognitionErrorNextId";

        //Transfer
        public const string TransferUri = "TransferUri";
        public const string MusicFileName = "MusicFileName";
        public const string TransferFailNextId = "TransferFailNextId";
        public const string TransferBlind = "TransferBlind";

        //RGS
        public const string RgsWorkflowDbName = "RgsWorkflowDbName";

        //Language and Voice
        public const string Language = "Language";
        public const string TtsRate = "TtsRate";
        public const string VoiceName = "VoiceName";

        //Holidays
        public const string HolidaysDbId = "HolidaysDbId"; //holiday.id;
        /// <summary>
        /// Buisness is spelled this way in both the identifier and the text throughout this group.
        /// Correcting the text changes the key value, while renaming only the identifier leaves the
        /// key value as it is.
        /// </summary>
        public const string BuisnessHoursDbId = "BuisnessHoursDbId"; //holiday.id;
        public const string HolidaysPrompt = "HolidaysPrompt";
        public const string BuisnessHoursPrompt = "BuisnessHoursPrompt";

        public const string BuisnessHoursHolidaysGeneralPrompt = "BuisnessHoursHolidaysGeneralPrompt";


        //Both systems call this.

        public const string BuisnessHoursNextNode = "BuisnessHoursNextNode";
        public const string HolidaysNextNode = "HolidaysNextNode";
        public const string BuisnessHoursHolidaysGeneralNextNode = "BuisnessHoursHolidaysGeneralNextNode";
        /// <summary>
        /// Not used. ACD has its own 'alert time'
        /// </summary>
        [System.Obsolete("Not used. ACD has its own 'alert time'")]
        public const string CallMaxEstablishTime = "CallMaxEstablishTime";

        //ASR
        public const string SpeechRecognitionId = "SpeechRecognitionId";
        public const string UserData = "UserData";
        public const string AsrConfidence = "AsrConfidence";

        //PlayFromAcd
        public const string NumberInputRegex = "NumberInputRegex";
        public const string NumberInputReplaceRegex = "NumberInputReplaceRegex";

        public const string ScriptFile = "ScriptFile";
        public const string ScriptFalseNextId = "ScriptFalseNextId";
        public const string ScriptDebuggerPort = "ScriptDebuggerPort";
        public const string ScriptParameters = "ScriptParameters";

        public const string CallOutDestination = "CallOutDestination";
        /// <summary>
        /// This key is separate from the obsolete CallMaxEstablishTime above and has different
        /// text.
        /// </summary>
        public const string MaxCallOutEstablishTime = "MaxCallOutEstablishTime";
        public const string ErrorNextId = "ErrorNextId";

        public const string RunOnOutCall = "RunOnOutCall";

        public const string DtmfTones = "DtmfTones";

        /// A value that is negative or zero means only start Dtmf tone and do not stop it.
        public const string DtmfSendInterval = "DtmfSendInterval";

        public const string RecordMaxTime = "RecordMaxTime";

        public const string EnableMenuAmbiguity = "EnableMenuAmbiguity";
        public const string EnableRingback = "EnableRingback";


        /// <summary>
        /// Exit keys and next-node keys come in matching sets, each numbered 1 to 3.
        /// </summary>
        public const string AcdExitKey1 = "AcdExitKey1";
        public const string AcdExitKey2 = "AcdExitKey2";
        public const string AcdExitKey3 = "AcdExitKey3";

        public const string AcdExitNextNode1 = "AcdExitNextNode1";
        public const string AcdExitNextNode2 = "AcdExitNextNode2";
        public const string AcdExitNextNode3 = "AcdExitNextNode3";

        public const string NormalizePhoneNumbers = "NormalizePhoneNumbers";

        public const string TransferDirectionOutCallToInCall = "TransferDirectionOutCallToInCall";
        public const string DoNotAnswer = "DoNotAnswer";

    }
}
