using System;


namespace Ivr.ProgressEvent
{
    /// <summary>
    /// Members without a value take the previous one plus one; for example, ToUri = 0x0001 through
    /// SessionDuration = 0x0006, which is why B2bInSipCallId continues at 0x0007. Inserting into an
    /// implicit run would collide with the next explicit value.
    /// </summary>
    public enum ProgressDataType
    {
        // Call progress info
        CallerUri =                         0x0000,
        ToUri,
        SipCallId,
        CallPrevState,
        CallState,
        TransitionReason,           // transition reason
        SessionDuration,

        // B2b call progress info
        B2bInSipCallId =                    0x0007,
        B2bOutSipCallId,
        B2bTransferDestination,
        /// <summary>
        /// Takes 0x000a, so PromptName follows at 0x000b.
        /// </summary>
        B2bTransferedBy,            // the uri of the call party who initialized transfer request

        // Play prompt info
        PromptName =                        0x000b,

        // Menu info, general
        DtmfDigit =                         0x000c,

        MenuTimeoutCount =                  0x000d,
        MenuNoRecognitionCount =            0x000e,

        // Menu info, from Speech/Dtmf recognition
        SpeechRecognizeResult =             0x000f,
        SpeechRecognizeConfidence =         0x0010,
        SpeechRecognizeFailReason =         0x0011,

        DtmfRecognizeResult =               0x0012,
        DtmfRecognizeFailReason =           0x0013,

        RecognizeResultText =               0x0014,
        RecognizeResultSemantic =           0x0015,
        RecognizeResultFriendlyName =       0x0016,
        RecognizeConfidence =               0x0017,

        // Transfer info
        TransferDestination =               0x0018,
        TransferBlind =                     0x0019,
        TransferNotifyResponse =            0x001a,

        // Fragment for each request to the Transfer recipient
        TransferNotifyFrag =                0x001b,

        // Remaining fragments for each request to the Transfer recipient
        TransferNotifyRemainFrag =          0x001c,

        // Node events info, both Ivr Node and Acd Node
        IvrName =                           0x001d,
        IvrEndError =                       0x001e,

        NodeName =						    0x001f,	// name of an Ivr node, instead of node type
        NodeType =						    0x0020,
        NodeId =							0x0021,

        // Acd Node specific info
        QueueName =							0x0022,

        // These QueueTime is used for AcdAddToQueue and AcdRemoveFromQueue events
        QueueTime							=0x0023,
        QueueCurrentCalls					=0x0024,

        AcdAgent							=0x0025,
        AcdAllAgents						=0x0026,
        AcdMaxCallTime						=0x0027,
        AcdAgentCallDuration				=0x0028,
        AcdCallFailTimeout					=0x0029,

        // Play Prompt/Music specific information
        MusicFile							=0x002a,

        // DateTime update datatype
        HolidaysSet							=0x002b,
        BusinessHoursSet					=0x002c,


        // Establish specific information
        EstablishUri                        =0x002d,
        EstablishFailCode                   =0x002e,
        EstablishFailText                   =0x002f,
        EstablishFailTimeout                =0x0030,
        AcdNextNodeId                       =0x0031,

        CallOutDest                         =0x0032, // Destination Address for CallOut Requested
        CallOutMaxTime                      =0x0033, // Max Ring Time for CallOut
        CallOutCallId                       =0x0034, // SIP call id of the outgoing call (NOTE--NOT OUTGOING B2BUA!!)

        // DTMF Sending specific information
        DtmfSendTone                        =0x0035,
        DtmfSendSleepSecs                   =0x0036,

        // JScript Specific Information
        ScriptName                          =0x0037, //name of the JScript file activated
        ScriptResult                        =0x0038, //JScript execution result
        ScriptSessionVars                   =0x0039, //JSession variables set or changed in the Script/Script Node

        SourceNumber                        =0x003A, // Source number (dialled number) of an incoming call
        NormalizedNumber                    =0x003B, // The normalized version of the SourceNumber

        LocationName                        =0x003C, // Location Name

    }

    /// <summary>
    /// No explicit values: each member's number is its position, so inserting or reordering
    /// renumbers every later member. Unknown is 0, the default.
    /// </summary>
    public enum ProgressEventType
    {
        Unknown,

        //// Session events
        NewIncoming,
        InCallStateChanged,
        IvrStart,
        IvrEnd,
        IvrStartNode,
        IvrEndNode,
        IvrStartScript,
        IvrEndScript,
        IvrStartScriptNode,
        IvrEndScriptNode,

        //// Call events
        Answer,
        Terminated,

        //// Play Prompt Node Events
        PlayPrompt,
        PlayPromptStart,
        PlayPromptEnd,
        PlayPromptCancelRequested,
        PlayMusic,

        //// Acd Node Events
        AcdAddToQueue,
        AcdRemoveFromQueue,
        AcdReturnToQueue,
        AcdTryCallAgents,
        AcdFailCallAllAgents,
        AcdAgentCallStart,
        AcdAgentCallEnd,
        AcdDtmfDigitInput,
        AcdDtmfExit,
        AcdCancelRequested,

        //// B2BUA Information
        B2bCallEstablished,
        B2bCallActive,
        B2bCallTerminated,
        B2bCallTransferReceived,

        // nested Transfer node transfer event
        B2bCallTransferSuccess,
        B2bCallTransferFail,

        //// Menu Node Events
        PlayMainPromptStart,
        PlayMainPromptEnd,
        MenuPlayFinalErrorPromptStart,
        MenuPlayFinalErrorPromptEnd,

        MenuSilenceRetry,
        MenuNoRecognitionRetry,
        MenuRecognizeTimeout,

        MenuResult,

        // Speech/Dtmf Node Specific information
        SpeechStartRecognize,
        SpeechEndRecognize,

        SpeechRecognizeSuccess,
        SpeechRecognizeFail,

        // Dtmf Grammar Specific information
        DtmfStartRecognize,
        DtmfEndRecognize,

        DtmfDigitInput,

        DtmfRecognizeSuccess,
        DtmfRecognizeFail,

        //// Transfer Node Specific information
        TransferStart,
        TransferSuccess,
        TransferFail,

        // External service specific error response for each request to the Transfer recipient
        TransferNotifyErrorResposne,

        // Request to the Transfer agent start
        TransferAgentStart,

        // Request to the Transfer agent succeeded
        TransferAgentSucess,

        // Request to the Transfer agent failed
        TransferAgentFail,

        // DateTime needs to be updated
        OnHoliday,
        OutsideBusinessHours,

        // Establish specific
        EstablishStart,
        EstablishSuccess,
        EstablishFail,
        EstablishCancel,

        CallOutStart,
        CallOutSuccess,
        CallOutFail,

        ConnectStart,
        ConnectSuccess,
        ConnectFail,

        DtmfSend,

        // Normalization event from INormalizer
        Normalization,
    }
}
