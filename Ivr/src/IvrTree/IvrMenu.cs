/*
 * Runs one menu step of a call flow: it plays a prompt over an established audio/video call,
 * listens for keypad tones and/or speech, and turns the recognized input into the next node id
 * plus session variables. Validate checks the static node config, and GetVirtualNodes expands
 * special NextId markers into generated nodes and rewrites the references to them. Initialize
 * reads the runtime config and prompts, builds the grammars and creates only the recognizers that
 * have a grammar; it must run before RunAsync. RunAsync drives GetMenuTasks, which loops through
 * PlayAndRecognizeAsync with separate silence and no-recognition retry counters. GetResults tells
 * menu choices from number input by grammar identity, and Cleanup detaches the flow devices and
 * event handlers.
 */
using Ivr.Helpers;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Speech.Recognition;
using Microsoft.Speech.Synthesis;
using NLog;
using ServiceStack.Text;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Ivr.AsyncSpeech;
using Ivr.Common.Extensions;
using Ivr.ProgressEvent;
using Ivr.Common.IvrConfig;
using Ivr.Platform;
using Ivr.ServiceModel.Types;

// ReSharper disable once CheckNamespace
namespace Ivr.IvrTree
{
    /// <summary>
    ///     Plays a prompt and attempts to recognize speech, either number input or predefined choices.
    /// </summary>
    internal class IvrMenu : IvrNode
    {
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Checked with IndexOf in IsValidDtmfKey, so a string is accepted only when it is exactly
        /// one of these twelve characters.
        /// </summary>
        private const string s_dtmfKeys = "0123456789*#";
        /// <summary>
        /// The same twelve keys as one-character strings, so LINQ Except/Where can compare them
        /// directly with the string keys of the menu-choice dictionaries and with the termination
        /// tone.
        /// </summary>
        public static readonly string[] DtmfKeysArray = new[] { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "#" };

        /// <summary>
        /// Filled once by the static constructor from the Menu action metadata and returned by
        /// MandatoryArgs/OptionalArgs for every instance.
        /// </summary>
        private static string[] s_mandatoryArgs;
        private static string[] s_optionalArgs;
        /// <summary>
        /// An already finished task; PlayAndRecognizeAsync continues from it to start recognition
        /// at once when barge-in is allowed, instead of waiting for the prompt to finish.
        /// </summary>
        private static Task s_CompletedTask;

        /// <summary>
        /// Outcome of one play-and-recognize round. HandleRecognitionError maps failures to the
        /// retry or max-retry states, and GetMenuTasks switches on the value to retry, escalate or
        /// finish. Invalid is only the starting value before the first round.
        /// </summary>
        private enum MenuState
        {
            Invalid = 0,
            RecognizeSuccess,
            RecognizeFailRetry,
            RecognizeFailMaxRetries,
            SilenceRetry,
            SilenceMaxRetries,
            UnknownException,
            RecognitionCanceled
        }

        /// <summary>
        /// Set in Initialize from the inbound or outbound call; InitDtmfRecognizer and Cleanup
        /// subscribe and unsubscribe its StateChanged event.
        /// </summary>
        private AudioVideoCall _call;
        /// <summary>
        /// Flow of the call, onto which the tone controller and speech connector are attached and
        /// from which Cleanup detaches them.
        /// </summary>
        private AudioVideoFlow _avFlow;

        private AsyncSpeechSynthsizer _asyncSpeechSynthsizer;

        private AsyncDtmfRecognizer _asyncDtmfRecognizer;
        private AsyncSpeechRecognizer _asyncSpeechRecognizer;
        private SpeechRecognitionStream _speechRecognitionStream;
        /// <summary>
        /// Holds only the recognizers that have at least one grammar. It is passed to
        /// RecognizeAnyAsync, and the silence timer cancels every recognizer in it.
        /// </summary>
        private List<AsyncRecognizerBase> _allRecognizers;

        private CultureInfo _cultureInfo;

        /// <summary>
        /// Must be non-null after Initialize; GetMenuTasks copies it into a working builder, so the
        /// retry prompts never alter this instance.
        /// </summary>
        private PromptBuilder _mainPrompt;
        /// <summary>
        /// GetResults compares the recognized grammar by reference against these four fields, so
        /// the instances loaded into the recognizers must be the same ones stored here.
        /// </summary>
        private Grammar _dtmfMenuChoiceGrammar;
        private Grammar _speechMenuChoiceGrammar;
        private Grammar _dtmfNumberInputGrammar;
        private Grammar _speechNumberInputGrammar;
        /// <summary>
        /// Contain only non-null grammars; GetMenuTasks loads a list only when it is non-empty.
        /// </summary>
        private List<Grammar> _dtmfGrammars;
        private List<Grammar> _speechGrammars;
        private bool _canBargeIn;

        /// <summary>
        /// Maximum counts come from config (default 3). The current counts are reset to zero at the
        /// start of each run and pre-incremented by HandleRecognitionError, so silence and
        /// no-recognition failures are counted apart.
        /// </summary>
        private int _maxNoRecognitionErrors;
        private int _curNoRecognitionErrors;
        private int _maxSilenceErrors;
        private int _curSilenceErrors;

        /// <summary>
        /// Optional prompts that may stay null: a null retry prompt replays the main prompt alone,
        /// and a null escalated prompt skips the final error prompt.
        /// </summary>
        private PromptBuilder _noRecognitionPrompt;
        private PromptBuilder _silencePrompt;
        private PromptBuilder _escalatedSilencePrompt;
        private PromptBuilder _escalatedNoRecoPrompt;

        /// <summary>
        /// Keyed by one DTMF key (or comma-separated phrases for speech); each value is that
        /// choice's settings, which must include NextId and may hold MenuChoiceValue,
        /// MenuChoiceFriendlyName, prompts and config overrides.
        /// </summary>
        private Dictionary<string, Dictionary<string, ConfigValueObject>> _menuChoiceDtmf;
        private Dictionary<string, Dictionary<string, ConfigValueObject>> _menuChoiceSpeech;

        /// <summary>
        /// Milliseconds of silence allowed after the prompt has finished before the round fails
        /// with SilenceTimeOutException; default 3000.
        /// </summary>
        private int _silenceTimeoutMs;

        /// <summary>
        /// Runs once per type: caches the Menu action's argument lists and creates the shared
        /// completed task through a TaskCompletionSource resolved immediately.
        /// </summary>
        static IvrMenu()
        {
            s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[IvrActions.Menu].MandatoryConfig;
            s_optionalArgs = IvrConfigMetadata.ActionMetadata[IvrActions.Menu].OptionalConfig;
            var tcs = new TaskCompletionSource<bool>();
            tcs.TrySetResult(true);
            s_CompletedTask = tcs.Task;
        }

        /// <summary>
        /// All work is deferred to Initialize; the constructor only hands the session and node
        /// config to the base class.
        /// </summary>
        public IvrMenu(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig)
            : base(callSession, nodeConfig)
        {
        }

        public override IvrActions NodeType
        {
            get { return IvrActions.Menu; }
        }

        public override string[] MandatoryArgs
        {
            get { return s_mandatoryArgs; }
        }

        public override string[] OptionalArgs
        {
            get { return s_optionalArgs; }
        }

        /// <summary>
        /// Walks every dictionary-of-dictionaries config value and, for each entry whose NextId is
        /// a registered virtual marker, generates the node(s) that marker stands for and points the
        /// entry at the generated id. Entries with ordinary NextIds are left alone. The generated
        /// configs are returned for the caller to add to the tree.
        /// </summary>
        public override IEnumerable<IvrNodeConfig> GetVirtualNodes()
        {
            List<IvrNodeConfig> virtualNodeConfigs = new List<IvrNodeConfig>();
            foreach (ConfigValueObject configValueObj in NodeConfig.Config.Values)
            {
                if (configValueObj.StringDictDict != null)
                {
                    foreach (Dictionary<string, ConfigValueObject> menuChoiceResultConfigObj in configValueObj.StringDictDict.Values)
                    {
                        // MenuChoiceValue is the argument the generated node needs: a transfer
                        // URI, a workflow database name or a prompt, depending on the marker.
                        string virtualNextId = ConfigValueHelper.GetSafeString("NextId", menuChoiceResultConfigObj);
                        if (!string.IsNullOrEmpty(virtualNextId)
                            && MenuVirtualNextId.MenuVirtualNextIds.ContainsKey(virtualNextId))
                        {
                            string menuChoiceValue = ConfigValueHelper.GetSafeString("MenuChoiceValue", menuChoiceResultConfigObj);
                            if (string.IsNullOrEmpty(menuChoiceValue))
                            {
                                throw new IvrNodeValidationException(string.Format("Missing '{0}' for menu virtual node '{1}'", "MenuChoiceValue", virtualNextId), Id, Name);
                            }

                            // The current count of generated configs is passed to
                            // CreateUniqueVirtualNodeId, and it grows with each choice, so two
                            // choices that use the same marker get different ids. For example, the
                            // first auto-transfer is created when the count is 0 and a second one
                            // when it is 1.
                            string uniqueId = CreateUniqueVirtualNodeId(virtualNextId, virtualNodeConfigs.Count);
                            virtualNodeConfigs.AddRange(GetMenuVirtualNodeConfig(virtualNextId, uniqueId, menuChoiceValue));
                            // Must follow generation: FixVirtualIdReference rewrites the first
                            // id-typed entry still holding the marker and stops, so each call
                            // consumes one occurrence and repeated markers are renamed one per
                            // loop pass.
                            FixVirtualIdReference(virtualNextId, uniqueId);
                        }
                    }
                }
            }

            return virtualNodeConfigs;
        }

        /// <summary>
        /// Searches every dictionary-of-dictionaries config entry whose key metadata marks it as a
        /// node id, replaces the first value equal to virtualNodeId with uniqueId and returns. Keys
        /// with no metadata are logged and skipped; an id-typed entry that is null, not a string or
        /// empty throws. If nothing matches, it throws.
        /// </summary>
        private void FixVirtualIdReference(string virtualNodeId, string uniqueId)
        {
            foreach (KeyValuePair<string, ConfigValueObject> item in NodeConfig.Config)
            {
                if (item.Value.ValueType == ConfigValueTypes.StringDictDict)
                {
                    // StringDictDict
                    foreach (Dictionary<string, ConfigValueObject> stringDict in item.Value.StringDictDict.Values)
                    {
                        foreach (KeyValuePair<string, ConfigValueObject> stringDictItem in stringDict)
                        {
                            IvrConfigValueMetadata configValueMetadata;
                            if (!IvrConfigMetadata.ConfigValueMetadata.TryGetValue(stringDictItem.Key, out configValueMetadata))
                            {
                                log.Warn("Unknown StringDictDict key: '{0}'. Ignoring", stringDictItem.Key);
                                continue;
                            }

                            if (configValueMetadata.IsIvrId)
                            {
                                // n0, ..., n9 / NoInput / NoMatch
                                if (stringDictItem.Value == null || stringDictItem.Value.ValueType != ConfigValueTypes.StringVal ||
                                    string.IsNullOrEmpty(stringDictItem.Value.StringVal))
                                {
                                    throw new ArgumentException(string.Format("Null/empty/non-string StringDictDict key '{0}' value", stringDictItem.Key));
                                }

                                // Returning right after the first replacement keeps later entries
                                // with the same marker for the next call, which renames them with
                                // their own unique ids.
                                if (stringDictItem.Value.StringVal == virtualNodeId)
                                {
                                    stringDictItem.Value.StringVal = uniqueId;
                                    return;
                                }
                            }
                        }
                    }
                }
            }

            throw new ArgumentException(string.Format("Virtual node ID '{0}' not found in StringDictDict??", virtualNodeId));
        }

        /// <summary>
        /// Builds the concrete nodes for one marker. Transfer and ACD markers yield one node each;
        /// play-and-disconnect yields a prompt node plus a disconnect node. Fail-return and
        /// play-and-return point back to this menu's own id, so the caller lands in the menu again.
        /// Unknown markers throw.
        /// </summary>
        private IEnumerable<IvrNodeConfig> GetMenuVirtualNodeConfig(string virtualNodeId, string uniqueNodeId, string menuChoiceValue)
        {
            List<IvrNodeConfig> mainNodeConfigList = new List<IvrNodeConfig>();
            switch (virtualNodeId)
            {
                case "~~auto-transfer~~":
                    {
                        IvrNodeConfig autoTransferNode = new IvrNodeConfig();
                        autoTransferNode.Id = uniqueNodeId;
                        autoTransferNode.Name = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].FriendlyName;
                        autoTransferNode.Description = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].Description;
                        autoTransferNode.Action = IvrActions.Transfer;
                        autoTransferNode.Config = new Dictionary<string, ConfigValueObject>();
                        autoTransferNode.Config.Add("TransferUri", ConfigValueObjectHelper.Create(menuChoiceValue));
                        mainNodeConfigList.Add(autoTransferNode);
                    }

                    break;
                case "~~auto-acd~~":
                    {
                        IvrNodeConfig autoAcdNode = new IvrNodeConfig();
                        autoAcdNode.Id = uniqueNodeId;
                        autoAcdNode.Name = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].FriendlyName;
                        autoAcdNode.Description = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].Description;
                        autoAcdNode.Action = IvrActions.Rgs;
                        autoAcdNode.Config = new Dictionary<string, ConfigValueObject>();
                        autoAcdNode.Config.Add("RgsWorkflowDbName", ConfigValueObjectHelper.Create(menuChoiceValue));
                        mainNodeConfigList.Add(autoAcdNode);
                    }

                    break;
                case "~~auto-transfer-and-fail-return~~":
                    {
                        IvrNodeConfig autoTransferAndFailReturnNode = new IvrNodeConfig();
                        autoTransferAndFailReturnNode.Id = uniqueNodeId;
                        autoTransferAndFailReturnNode.Name = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].FriendlyName;
                        autoTransferAndFailReturnNode.Description = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].Description;
                        autoTransferAndFailReturnNode.Action = IvrActions.Transfer;
                        autoTransferAndFailReturnNode.Config = new Dictionary<string, ConfigValueObject>();
                        autoTransferAndFailReturnNode.Config.Add("TransferUri", ConfigValueObjectHelper.Create(menuChoiceValue));
                        // A failed transfer continues at this menu's id, so the caller hears the
                        // menu again instead of leaving the flow.
                        autoTransferAndFailReturnNode.Config.Add("TransferFailNextId", ConfigValueObjectHelper.Create(NodeConfig.Id));
                        mainNodeConfigList.Add(autoTransferAndFailReturnNode);
                    }

                    break;
                case "~~auto-play-prompt-and-disconnect~~":
                    {
                        IvrNodeConfig autoPlayPromptAndDisconnectNode = new IvrNodeConfig();
                        autoPlayPromptAndDisconnectNode.Id = uniqueNodeId;
                        autoPlayPromptAndDisconnectNode.Name = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].FriendlyName;
                        autoPlayPromptAndDisconnectNode.Description = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].Description;
                        autoPlayPromptAndDisconnectNode.Action = IvrActions.PlayPrompt;
                        autoPlayPromptAndDisconnectNode.Config = new Dictionary<string, ConfigValueObject>();
                        var promptList = new List<string>(1);
                        promptList.Add(menuChoiceValue);
                        autoPlayPromptAndDisconnectNode.Config.Add("MainPrompt", ConfigValueObjectHelper.Create(promptList));

                        // The terminate node's id is derived from the unique id, so each generated
                        // prompt node gets its own disconnect node and ids don't collide.
                        string terminateNodeId = uniqueNodeId + "-terminate";
                        autoPlayPromptAndDisconnectNode.Config.Add("NextId", ConfigValueObjectHelper.Create(terminateNodeId));
                        mainNodeConfigList.Add(autoPlayPromptAndDisconnectNode);

                        IvrNodeConfig terminateNode = new IvrNodeConfig();
                        terminateNode.Id = terminateNodeId;
                        terminateNode.Name = "Virtual terminate";
                        terminateNode.Description = terminateNode.Name;
                        terminateNode.Action = IvrActions.Disconnect;
                        terminateNode.Config = new Dictionary<string, ConfigValueObject>();
                        mainNodeConfigList.Add(terminateNode);
                    }

                    break;
                case "~~auto-play-prompt-and-return~~":
                    {
                        IvrNodeConfig autoPlayPromptAndReturnNode = new IvrNodeConfig();
                        autoPlayPromptAndReturnNode.Id = uniqueNodeId;
                        autoPlayPromptAndReturnNode.Name = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].FriendlyName;
                        autoPlayPromptAndReturnNode.Description = MenuVirtualNextId.MenuVirtualNextIds[virtualNodeId].Description;
                        autoPlayPromptAndReturnNode.Action = IvrActions.PlayPrompt;
                        autoPlayPromptAndReturnNode.Config = new Dictionary<string, ConfigValueObject>();
                        var promptList = new List<string>(1);
                        promptList.Add(menuChoiceValue);
                        autoPlayPromptAndReturnNode.Config.Add("MainPrompt", ConfigValueObjectHelper.Create(promptList));
                        // NextId set to this menu's id makes the flow come back to the menu once
                        // the prompt has played.
                        autoPlayPromptAndReturnNode.Config.Add("NextId", ConfigValueObjectHelper.Create(NodeConfig.Id));
                        mainNodeConfigList.Add(autoPlayPromptAndReturnNode);
                    }

                    break;
                default:
                    throw new ArgumentException(string.Format("Unknown virtualNodeType: '{0}'", virtualNodeId));
            }

            // Fill in optional arguments
            if (mainNodeConfigList != null)
            {
                // For each generated node, every optional argument of its action that this menu's
                // config sets and the node does not already set is added. This happens only when
                // the metadata says the argument has a default value, so generated nodes pick up
                // the menu's own setting for it.
                foreach (IvrNodeConfig config in mainNodeConfigList)
                {
                    IvrNodeConfigMetadata nodeConfigMetadata;
                    if (!IvrConfigMetadata.ActionMetadata.TryGetValue(config.Action, out nodeConfigMetadata))
                    {
                        throw new ArgumentException(string.Format("Unknown virtualNodeAction: '{0}'", config.Action));
                    }

                    foreach (string optionalArg in nodeConfigMetadata.OptionalConfig)
                    {
                        ConfigValueObject obj;
                        IvrConfigValueMetadata configValueMetadata;
                        if (_nodeConfig.Config.TryGetValue(optionalArg, out obj) && !config.Config.ContainsKey(optionalArg))
                        {
                            if (IvrConfigMetadata.ConfigValueMetadata.TryGetValue(optionalArg, out configValueMetadata) && configValueMetadata.HasDefaultValue)
                            {
                                config.Config.Add(optionalArg, obj);
                            }
                        }
                    }
                }
            }

            return mainNodeConfigList;
        }

        /// <summary>
        /// Prepares the node for RunAsync and throws if the call is not established, the flow or
        /// the main prompt is missing, or Language or VoiceName is empty. It then reads barge-in,
        /// retry limits, optional prompts and the silence timeout, builds the grammars and creates
        /// the recognizers, in that order.
        /// </summary>
        public override void Initialize()
        {
            ThrowIfNotEstablished();

            _call = GetInOrOutCall();
            if (_call == null || _call.State != CallState.Established)
            {
                throw new InvalidOperationException("Null or non-established menu call");
            }

            _avFlow = _call.Flow;
            if (_avFlow == null)
            {
                throw new InvalidOperationException("Null menu flow");
            }

            if (_runtimePrompts == null)
            {
                throw new ArgumentNullException("_runtimePrompts", "IvrMenu");
            }

            if (!_runtimePrompts.TryGetValue("MainPrompt", out _mainPrompt) || _mainPrompt == null)
            {
                throw new ArgumentNullException("MainPrompt", "IvrMenu");
            }

            string lang = ConfigValueHelper.GetSafeString("Language", _runtimeConfig);
            if (string.IsNullOrEmpty(lang))
            {
                throw new ArgumentNullException("Language", "IvrMenu");
            }

            // The culture is applied to every grammar builder in BuildGrammars, so it must be set
            // before that call.
            _cultureInfo = _languageAndVoice.GetCulture(lang);

            string voiceName = ConfigValueHelper.GetSafeString("VoiceName", _runtimeConfig);
            if (string.IsNullOrEmpty(voiceName))
            {
                throw new ArgumentException("VoiceName", "IvrMenu");
            }

            _asyncSpeechSynthsizer = GetInOrOutSpeechSynthsizer(voiceName);
            if (_asyncSpeechSynthsizer == null)
            {
                throw new InvalidOperationException("Null AsyncSpeechSynthsizer");
            }

            // Forwards synthesizer progress to the call session; Cleanup removes this handler.
            _asyncSpeechSynthsizer.Progress += AsyncSpeechSynthsizerProgress;

            _canBargeIn = ConfigValueHelper.GetSafeBool("CanBargeIn", _runtimeConfig) ?? true;
            // GetBoolOrDefault assigns _canBargeIn, falling back to true; a false return only
            // means the key was absent, and a warning is logged.
            if (!ConfigValueHelper.GetBoolOrDefault("CanBargeIn", _runtimeConfig, true, out _canBargeIn))
            {
                log.Warn("No value for '{0}'. Using value {1}", "CanBargeIn", _canBargeIn);
            }

            // With the default 3 and the pre-increment in HandleRecognitionError, failures 1 to 3
            // are retried and the fourth escalates.
            if (!ConfigValueHelper.GetIntOrDefault("MaximumNoRecognition", _runtimeConfig, 3, out _maxNoRecognitionErrors))
            {
                log.Warn("No value for '{0}'. Using value {1}", "MaximumNoRecognition", _maxNoRecognitionErrors);
            }

            if (!ConfigValueHelper.GetIntOrDefault("MaximumSilence", _runtimeConfig, 3, out _maxSilenceErrors))
            {
                log.Warn("No value for '{0}'. Using value {1}", "MaximumSilence", _maxSilenceErrors);
            }

            // Optional - won't cause harm if null
            if (!_runtimePrompts.TryGetValue("NoRecognitionPrompt", out _noRecognitionPrompt))
            {
                log.Warn("No prompt for '{0}'", "NoRecognitionPrompt");
            }

            if (!_runtimePrompts.TryGetValue("EscalateNoRecognitionPrompt", out _escalatedNoRecoPrompt))
            {
                log.Warn("No prompt for '{0}'", "EscalateNoRecognitionPrompt");
            }

            if (!_runtimePrompts.TryGetValue("SilencePrompt", out _silencePrompt))
            {
                log.Warn("No prompt for '{0}'", "SilencePrompt");
            }

            if (!_runtimePrompts.TryGetValue("EscalateSilencePrompt", out _escalatedSilencePrompt))
            {
                log.Warn("No prompt for '{0}'", "EscalateSilencePrompt");
            }

            if (!ConfigValueHelper.GetIntOrDefault("SilenceTimeOut", _runtimeConfig, 3000, out _silenceTimeoutMs))
            {
                log.Warn("No value for '{0}'. Using value {1}", "SilenceTimeOut", _silenceTimeoutMs);
            }

            // Build grammar
            BuildGrammars();

            _speechGrammars = new List<Grammar>();
            if (_speechMenuChoiceGrammar != null)
            {
                _speechGrammars.Add(_speechMenuChoiceGrammar);
            }

            if (_speechNumberInputGrammar != null)
            {
                _speechGrammars.Add(_speechNumberInputGrammar);
            }

            _dtmfGrammars = new List<Grammar>();
            if (_dtmfMenuChoiceGrammar != null)
            {
                _dtmfGrammars.Add(_dtmfMenuChoiceGrammar);
            }

            if (_dtmfNumberInputGrammar != null)
            {
                _dtmfGrammars.Add(_dtmfNumberInputGrammar);
            }

            InitRecognizers();
        }

        private void AsyncSpeechSynthsizerProgress(object sender, ProgressEventArgs e)
        {
            CallSession.OnChanged(e);
        }

        /// <summary>
        /// Creates the DTMF recognizer only if a DTMF grammar exists and the speech recognizer only
        /// if a speech grammar exists, adding each to _allRecognizers. Capacity 2 matches the two
        /// kinds.
        /// </summary>
        private void InitRecognizers()
        {
            _allRecognizers = new List<AsyncRecognizerBase>(2);
            if (_dtmfMenuChoiceGrammar != null || _dtmfNumberInputGrammar != null)
            {
                InitDtmfRecognizer();
                _allRecognizers.Add(_asyncDtmfRecognizer);
            }

            if (_speechMenuChoiceGrammar != null || _speechNumberInputGrammar != null)
            {
                InitSpeechRecognizer();
                _allRecognizers.Add(_asyncSpeechRecognizer);
            }
        }

        /// <summary>
        /// Replaces any tone controller on the flow with a fresh one so tones reach this node's
        /// recognizer, then configures timeouts and the termination key. A flow without tone
        /// support only logs a warning; recognition is still set up.
        /// </summary>
        private void InitDtmfRecognizer()
        {
            ToneController tc = _avFlow.ToneController;
            if (tc != null)
            {
                tc.DetachFlow();
            }

            tc = new ToneController();
            tc.AttachFlow(_avFlow);
            if (!_avFlow.ToneEnabled)
            {
                log.Warn("DTMF recognition will not work! Make sure SDP includes supports for RFC 2833 DTMF");
            }

            // PreFlushDtmf defaults to true when absent and is passed to the recognizer's
            // constructor.
            bool preFlushDtmf = ConfigValueHelper.GetSafeBool("PreFlushDtmf", _runtimeConfig) ?? true;
            _asyncDtmfRecognizer = new AsyncDtmfRecognizer(preFlushDtmf);
            _asyncDtmfRecognizer.RecognizerProgress += RecognizerProgress;
            _asyncDtmfRecognizer.InitialSilenceTimeout = TimeSpan.FromMinutes(101);

            int? interToneTimeoutMs = ConfigValueHelper.GetSafeInt("InterToneTimeout", _runtimeConfig);
            if (interToneTimeoutMs.HasValue)
            {
                // One config value sets both the gap allowed between tones and the end timeout
                // used when the input so far is ambiguous, for example "1" when both "1" and a
                // longer number could match.
                TimeSpan interTimeoutSpan = TimeSpan.FromMilliseconds(interToneTimeoutMs.Value);
                _asyncDtmfRecognizer.InterToneTimeout = interTimeoutSpan;
                _asyncDtmfRecognizer.EndSilenceTimeoutAmbiguous = interTimeoutSpan;
            }

            // Without number input, no key ends an entry, so each key press goes only to the
            // menu-choice grammar.
            if (_dtmfNumberInputGrammar == null)
            {
                _asyncDtmfRecognizer.SetTerminationTone(DtmfTone.None);
            }
            else
            {
                string terminationTone = ConfigValueHelper.GetSafeString("TerminationTone", _runtimeConfig);
                if (!string.IsNullOrEmpty(terminationTone))
                {
                    // Runtime values may differ from the validated static config, so an invalid
                    // key here is ignored with a warning rather than failing the call.
                    if (IsValidDtmfKey(terminationTone))
                    {
                        _asyncDtmfRecognizer.SetTerminationTone(AsyncDtmfRecognizer.ToTone(terminationTone));
                    }
                    else
                    {
                        log.Warn("Illegal termination tone: '{0}'. Ignoring", terminationTone);
                    }
                }
            }

            // Subscribed last, after the recognizer exists, because ToneReceived and
            // CallStateChanged both use _asyncDtmfRecognizer. Cleanup removes both handlers.
            tc.ToneReceived += ToneReceived;
            _call.StateChanged += CallStateChanged;
        }

        /// <summary>
        /// On termination, removes itself from the call and cancels DTMF recognition so a pending
        /// round ends instead of waiting for tones that cannot arrive. It is only subscribed when
        /// the DTMF recognizer has been created.
        /// </summary>
        private void CallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                (sender as Call).StateChanged -= CallStateChanged;
                log.Debug("Terminating DTMF recognizer due to unexpected call termination");
                _asyncDtmfRecognizer.RecognizeAsyncCancel();
            }
        }

        /// <summary>
        /// Feeds each received tone, cast to a byte, into the DTMF recognizer. Exceptions are
        /// logged and swallowed so they don't escape the platform's event callback.
        /// </summary>
        private void ToneReceived(object sender, ToneControllerEventArgs e)
        {
            if (_asyncDtmfRecognizer != null)
            {
                try
                {
                    _asyncDtmfRecognizer.AddTone((byte)e.Tone);
                }
                catch (Exception ex)
                {
                    log.Warn("Error adding DTMF", ex);
                }
            }
        }

        /// <summary>
        /// Replaces any speech connector on the flow with a new one, creates the recognizer (with
        /// an id if configured), applies confidence and end-silence timeouts, then starts the audio
        /// stream and binds it as the recognizer's input.
        /// </summary>
        private void InitSpeechRecognizer()
        {
            // Speech input
            //
            SpeechRecognitionConnector connector = _avFlow.SpeechRecognitionConnector;
            if (connector != null)
            {
                connector.DetachFlow();
            }

            connector = new SpeechRecognitionConnector();
            connector.AttachFlow(_avFlow);

            string speechRecognizerId = ConfigValueHelper.GetSafeString("SpeechRecognitionId", _runtimeConfig);
            if (string.IsNullOrEmpty(speechRecognizerId))
            {
                log.Warn("Null/empty menu '{0}'", "SpeechRecognitionId");
                _asyncSpeechRecognizer = new AsyncSpeechRecognizer();
            }
            else
            {
                _asyncSpeechRecognizer = new AsyncSpeechRecognizer(speechRecognizerId);
            }

            int? confVal = ConfigValueHelper.GetSafeInt("AsrConfidence", _runtimeConfig);
            if (confVal.HasValue)
            {
                // AsrConfidence is passed through only when it is set; otherwise the recognizer
                // keeps its own threshold.
                _asyncSpeechRecognizer.SetConfidence(confVal.Value);
            }

            _asyncSpeechRecognizer.RecognizerProgress += RecognizerProgress;
            // Unlimited initial silence leaves the recognizer running; the silence limit is
            // enforced instead by the timer in PlayAndRecognizeAsync, which cancels all
            // recognizers.
            _asyncSpeechRecognizer.InitialSilenceTimeout = TimeSpan.MaxValue;
            confVal = ConfigValueHelper.GetSafeInt("CompleteTimeOut", _runtimeConfig);
            if (confVal.HasValue)
            {
                _asyncSpeechRecognizer.EndSilenceTimeout = TimeSpan.FromMilliseconds(confVal.Value);
            }

            // MS bug: Start must be called the after SpeechRecognitionConnector and AsyncSpeechRecognizer constructors
            _speechRecognitionStream = connector.Start();
            _asyncSpeechRecognizer.SetInputToAudioStream(_speechRecognitionStream, AudioFormats.FromAudioFormat(_speechRecognitionStream.AudioFormat));
        }

        private void RecognizerProgress(object sender, ProgressEventArgs e)
        {
            CallSession.OnChanged(e);
        }

        /// <summary>
        /// Plays pb and recognizes on every recognizer; the returned task ends only after both the
        /// speech side and the recognition side have finished. Each side decrements pendingTasks,
        /// and the last one to reach zero resolves tcs, preferring result, then error, then cancel.
        /// Example with barge-in: the caller presses 1 mid-prompt, InputDetected cancels speech
        /// (the speech side counts 2 to 1), then recognition returns "1" (1 to 0) and the result is
        /// set.
        /// </summary>
        private Task<RecognizeAnyResult> PlayAndRecognizeAsync(PromptBuilder pb, bool canBargeIn)
        {
            TaskCompletionSource<RecognizeAnyResult> tcs =
                new TaskCompletionSource<RecognizeAnyResult>();

            // Lets the task finish if either is not null or both tasks are canceled
            int pendingTasks = 2;
            // Shared by both continuations and read by whichever finishes last; recognitionError
            // is only set through CompareExchange, so the first error recorded wins.
            RecognizeAnyResult recognizeAnyResult = null;
            Exception recognitionError = null;
            bool recognitionCanceled = false;

            Timer timer = null;
            TaskCompletionSource<bool> speechTcs = new TaskCompletionSource<bool>();

            try
            {
                _asyncSpeechSynthsizer.SpeakAsync(pb, CancellationToken.None).ContinueWith(t =>
                {
                    if (t.Exception == null && !t.IsCanceled)
                    {
                        speechTcs.TrySetResult(true);
                        // The timer is created disarmed and only armed by Change after assignment,
                        // so the callback cannot run before the timer variable it disposes has
                        // been set.
                        timer = new Timer(state =>
                        {
                            timer.Dispose();
                            SilenceTimeOutException silenceException = new SilenceTimeOutException(
                                string.Format("Menu Silence timeout after {0} ms", _silenceTimeoutMs));
                            // Overwrite null variable in main thread
                            Interlocked.CompareExchange(ref recognitionError, silenceException, null);
                            foreach (AsyncRecognizerBase recognizer in _allRecognizers)
                            {
                                recognizer.RecognizeAsyncCancel();
                            }
                        }, null, Timeout.Infinite, Timeout.Infinite);
                        timer.Change(_silenceTimeoutMs, Timeout.Infinite);
                    }
                    else if (t.IsCanceled)
                    {
                        speechTcs.TrySetResult(true);
                    }
                    else
                    {
                        // A speech failure faults speechTcs; without barge-in, the recognition
                        // continuation sees that fault and fails the whole round.
                        speechTcs.TrySetException(t.Exception);
                    }

                    // Whichever side decrements last builds the outcome; the same four-way choice
                    // is repeated in the recognition continuation below.
                    if (Interlocked.Decrement(ref pendingTasks) == 0)
                    {
                        if (recognizeAnyResult != null)
                        {
                            tcs.TrySetResult(recognizeAnyResult);
                        }
                        else if (recognitionError != null)
                        {
                            tcs.TrySetException(recognitionError);
                        }
                        else if (recognitionCanceled)
                        {
                            // Should not happen
                            tcs.TrySetException(new OperationCanceledException("Unexpected recognition cancel"));
                        }
                        else
                        {
                            tcs.TrySetException(new InvalidOperationException("No recognition success/fail/cancel ??"));
                        }
                    }
                });
            }
            catch (Exception e)
            {
                // Won't throw
                tcs.TrySetException(new InvalidOperationException("Error starting SpeakAsync", e));
                // Returning here means recognition never starts, so the round fails with the
                // wrapped SpeakAsync error.
                return tcs.Task;
            }

            (canBargeIn ? s_CompletedTask : speechTcs.Task).ContinueWith(t =>
            {
                if (t.Exception != null)
                {
                    tcs.TrySetException(t.Exception);
                    return;
                }

                try
                {
                    // Declared null first so the lambda can refer to itself and remove itself from
                    // every recognizer on the first detected input.
                    EventHandler inputDetectedHandler = null;
                    inputDetectedHandler = (sender, e) =>
                    {
                        foreach (AsyncRecognizerBase recognizer in _allRecognizers)
                        {
                            recognizer.InputDetected -= inputDetectedHandler;
                        }

                        try
                        {
                            _asyncSpeechSynthsizer.SpeakAsyncCancelAll();
                        }
                        catch (Exception ex)
                        {
                            log.WarnException(ex, "inputDetectedHandler: Error start SpeakAsyncCancelAll");
                        }

                        // Disposing the timer once input starts keeps a long entry from being cut
                        // off by the silence timeout; the recognizers' own timeouts then decide
                        // when the entry ends.
                        if (timer != null)
                        {
                            timer.Dispose();
                        }
                    };

                    foreach (AsyncRecognizerBase recognizer in _allRecognizers)
                    {
                        recognizer.InputDetected += inputDetectedHandler;
                    }

                    AsyncRecognizerBase.RecognizeAnyAsync(_allRecognizers).ContinueWith(recognizeTask =>
                    {
                        // With barge-in the prompt may still be playing when recognition finishes,
                        // so it is stopped here; without barge-in the prompt has already ended.
                        if (canBargeIn)
                        {
                            try
                            {
                                _asyncSpeechSynthsizer.SpeakAsyncCancelAll();
                            }
                            catch (Exception ex)
                            {
                                log.WarnException(ex, "Error start SpeakAsyncCancelAll");
                            }
                        }

                        if (timer != null)
                        {
                            timer.Dispose();
                        }

                        foreach (AsyncRecognizerBase recognizer in _allRecognizers)
                        {
                            // Remove event handlers
                            recognizer.InputDetected -= inputDetectedHandler;
                        }

                        // A recognition fault is recorded only if the silence timer has not
                        // recorded its error first; a clean result is read from Result and later
                        // unwrapped in GetMenuTasks.
                        if (recognizeTask.Exception != null)
                        {
                            Interlocked.CompareExchange(ref recognitionError, recognizeTask.Exception, null);
                        }
                        else if (recognizeTask.IsCanceled)
                        {
                            recognitionCanceled = true;
                        }
                        else
                        {
                            recognizeAnyResult = recognizeTask.Result;
                        }

                        if (Interlocked.Decrement(ref pendingTasks) == 0)
                        {
                            if (recognizeAnyResult != null)
                            {
                                tcs.TrySetResult(recognizeAnyResult);
                            }
                            else if (recognitionError != null)
                            {
                                tcs.TrySetException(recognitionError);
                            }
                            else if (recognitionCanceled)
                            {
                                // Should not happen
                                tcs.TrySetException(new OperationCanceledException("Unexpected recognition cancel"));
                            }
                            else
                            {
                                tcs.TrySetException(new InvalidOperationException("No recognition success/fail/cancel ??"));
                            }
                        }
                    });
                }
                catch (Exception e)
                {
                    // Won't throw
                    tcs.TrySetException(new InvalidOperationException("Error starting RecognizeAnyAsync", e));
                }
            });

            return tcs.Task;
        }

        /// <summary>
        /// pb is cleared before refilling, so repeated retries don't pile up prompts. The result
        /// takes prompt1's Id, and a break separates the two parts. Without prompt1 it is prompt2 alone.
        /// </summary>
        private PromptBuilder ConactenatePrompts(PromptBuilder pb, PromptBuilder prompt1, PromptBuilder prompt2)
        {
            // Clearing the same builder keeps its content from growing: after two silence retries
            // it holds only silence prompt, break and main prompt.
            pb.ClearContent();
            if (prompt1 == null)
            {
                pb.AppendPromptBuilder(prompt2);
                pb.Id = prompt2.Id;
                return pb;
            }

            pb.AppendPromptBuilder(prompt1);
            pb.Id = prompt1.Id;
            // Pause between main prompt and help/retry prompt
            pb.AppendBreak();
            // A bookmark named after prompt2's Id marks where the main prompt starts within the
            // combined playback.
            pb.AppendBookmark(prompt2.Id);
            pb.AppendPromptBuilder(prompt2);
            return pb;
        }

        /// <summary>
        /// Iterator of tasks driven by RunAsync. The code after each yield reads state written by
        /// the yielded task's continuation, so it must resume only once that task has completed.
        /// Every exit sets tcs and then yields break; the node's result is never a return value.
        /// </summary>
        private IEnumerable<Task> GetMenuTasks(TaskCompletionSource<IvrNodeResult> tcs)
        {
            if (_dtmfGrammars.Count > 0)
            {
                // Grammars are loaded once per run, before the first round, and stay loaded across
                // retries until Cleanup unloads them.
                yield return _asyncDtmfRecognizer.LoadGrammarsAsync(_dtmfGrammars);
            }

            if (_speechGrammars.Count > 0)
            {
                yield return _asyncSpeechRecognizer.LoadGrammarsAsync(_speechGrammars);
            }

            // The working builder starts as a copy of the main prompt so ConactenatePrompts can
            // clear and refill it on retries without touching _mainPrompt.
            PromptBuilder pb = new PromptBuilder();
            pb.AppendPromptBuilder(_mainPrompt);
            pb.Id = _mainPrompt.Id;

            MenuState nextMenuState = IvrMenu.MenuState.Invalid;
            // Counters restart at zero for every run, so a menu re-entered later gets its full
            // retry budget again.
            _curSilenceErrors = _curNoRecognitionErrors = 0;

            while (true)
            {
                Exception recognitionException = null;
                RecognitionResult recognitionResult = null;

                try
                {
                    // Checked before each round so a hung-up call ends the node with the
                    // establishment exception instead of playing into a dead flow.
                    ThrowIfNotEstablished();
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                    yield break;
                }

                yield return PlayAndRecognizeAsync(pb, _canBargeIn).ContinueWith(t =>
                {
                    if (t.Exception != null)
                    {
                        // Failures arrive wrapped in AggregateException; only the first flattened
                        // inner exception is classified, by its type.
                        recognitionException = t.Exception.Flatten().InnerExceptions[0];
                        nextMenuState = HandleRecognitionError(recognitionException);
                    }
                    else if (t.IsCanceled)
                    {
                        nextMenuState = MenuState.RecognitionCanceled;
                    }
                    else
                    {
                        nextMenuState = MenuState.RecognizeSuccess;
                        recognitionResult = t.Result.RecognitionResult;
                    }
                });
                
                try
                {
                    ThrowIfNotEstablished();
                }
                catch (Exception e)
                {
                    tcs.TrySetException(e);
                    yield break;
                }

                switch (nextMenuState)
                {
                    case IvrMenu.MenuState.RecognitionCanceled:
                        // Should not happen
                        tcs.TrySetException(new OperationCanceledException("Unexpected recognition canceled"));
                        yield break;
                    case IvrMenu.MenuState.UnknownException:
                        tcs.TrySetException(recognitionException);
                        yield break;
                    case IvrMenu.MenuState.RecognizeSuccess:
                        // If GetResults throws, for example on a grammar it does not recognize,
                        // the exception leaves the iterator and RunAsync forwards it as the node's
                        // failure; it is not retried.
                        tcs.TrySetResult(GetResults(recognitionResult));
                        yield break;
                    case IvrMenu.MenuState.RecognizeFailRetry:
                        // Retry prompt: the no-recognition prompt, a break, then the main prompt.
                        // The progress event carries the failure count so far, so with the default
                        // limit 3 the counts reported are 1, 2 and 3.
                        pb = ConactenatePrompts(pb, _noRecognitionPrompt, _mainPrompt);
                        CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.MenuNoRecognitionRetry,
                            ProgressDataType.MenuNoRecognitionCount, _curNoRecognitionErrors));
                        break;
                    case IvrMenu.MenuState.SilenceRetry:
                        // Silence retries use the same combined layout with the silence prompt in
                        // front of the main prompt.
                        pb = ConactenatePrompts(pb, _silencePrompt, _mainPrompt);
                        CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.MenuSilenceRetry,
                            ProgressDataType.MenuNoRecognitionCount, _curSilenceErrors));
                        break;
                    // Escalation: the last recognition error is wrapped in a max-retries exception
                    // of the matching type, the escalated prompt plays if set, and the node then
                    // finishes with a configured error NextId if one applies, or faults otherwise.
                    case IvrMenu.MenuState.RecognizeFailMaxRetries:
                    case IvrMenu.MenuState.SilenceMaxRetries:
                        PromptBuilder errorPrompt;
                        if (nextMenuState == MenuState.RecognizeFailMaxRetries)
                        {
                            errorPrompt = _escalatedNoRecoPrompt;
                            recognitionException = new NoRecognitionException(string.Format("Maximum failed recognitions reached: {0}", this._maxNoRecognitionErrors), recognitionException);
                        }
                        else if (nextMenuState == MenuState.SilenceMaxRetries)
                        {
                            errorPrompt = _escalatedSilencePrompt;
                            recognitionException = new SilenceTimeOutException(string.Format("Maximum recognition silence errors reached: {0}", this._maxSilenceErrors), recognitionException);
                        }
                        else
                        {
                            // Should not happen
                            throw new InvalidOperationException("Cannot be here");
                        }

                        if (errorPrompt != null)
                        {
                            CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.MenuPlayFinalErrorPromptStart,
                                ProgressDataType.PromptName, errorPrompt.Id));
                        }

                        try
                        {
                            ThrowIfNotEstablished();
                        }
                        catch (Exception e)
                        {
                            tcs.TrySetException(e);
                            yield break;
                        }

                        if (errorPrompt != null)
                        {
                            // The final error prompt's failure is ignored; the end-of-prompt
                            // progress event is raised whether speech succeeded or not, and the
                            // outcome below follows regardless.
                            yield return _asyncSpeechSynthsizer.SpeakAsync(errorPrompt, CancellationToken.None).ContinueWith(
                                t =>
                                {
                                    CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.MenuPlayFinalErrorPromptEnd,
                                        ProgressDataType.PromptName, errorPrompt.Id));
                                    if (t.Exception != null)
                                    {
                                        // Don't care
                                    }
                                });
                        }

                        if (recognitionException == null)
                        {
                            tcs.TrySetException(new InvalidOperationException("Unexpected null exception"));
                        }
                        else if (GetHandledExceptionResults(recognitionException) != null)
                        {
                            tcs.TrySetResult(GetHandledExceptionResults(recognitionException));
                        }
                        else
                        {
                            tcs.TrySetException(recognitionException);
                        }

                        yield break;
                    default:
                        // Throwing inside the iterator faults the task returned by Iterate, which
                        // RunAsync turns into a faulted node result.
                        throw new InvalidOperationException(string.Format("Unexpected nextMenuState: '{0}'", nextMenuState));
                }
            }
        }

        /// <summary>
        /// Returns a task completed by GetMenuTasks through tcs. The OnlyOnFaulted continuation
        /// catches exceptions thrown out of the iterator itself; TrySetException leaves tcs alone
        /// if the iterator already completed it.
        /// </summary>
        public override Task<IvrNodeResult> RunAsync()
        {
            TaskCompletionSource<IvrNodeResult> tcs = new TaskCompletionSource<IvrNodeResult>();
            Task.Factory.Iterate(GetMenuTasks(tcs)).ContinueWith(t => { tcs.TrySetException(t.Exception); },
                TaskContinuationOptions.OnlyOnFaulted);
            return tcs.Task;
        }


        /// <summary>
        /// Undoes Initialize: removes the call and tone handlers, detaches the tone controller,
        /// detaches and disposes the speech connector and its stream, and unloads and disposes each
        /// recognizer. Null checks let it run when the synthesizer or recognizers were never
        /// created.
        /// </summary>
        public override void Cleanup()
        {
            _call.StateChanged -= CallStateChanged;

            ToneController tc = _avFlow.ToneController;
            if (tc != null)
            {
                tc.DetachFlow();
                tc.ToneReceived -= ToneReceived;
            }

            // Don't retry for event handlers to be unregistered
            if (_asyncSpeechSynthsizer != null)
            {
                _asyncSpeechSynthsizer.Progress -= AsyncSpeechSynthsizerProgress;
            }

            SpeechRecognitionConnector connector = _avFlow.SpeechRecognitionConnector;
            if (connector != null)
            {
                connector.DetachFlow();
                connector.Dispose();
            }

            if (_speechRecognitionStream != null)
            {
                _speechRecognitionStream.Dispose();
            }

            // Don't retry for event handlers to be unregistered
            if (_allRecognizers != null)
            {
                foreach (var recognizer in _allRecognizers)
                {
                    // First unregister events and settings so next Ivr call can start clear
                    recognizer.RecognizerProgress -= RecognizerProgress;
                    // Grammars are unloaded before disposal because the recognizers kept them
                    // loaded across every retry round.
                    recognizer.UnloadAllGrammars();
                    recognizer.Dispose();
                }
            }
        }

        /// <summary>
        /// True only for one character from the key set: "5", "*" and "#" pass; null, "", "12" and
        /// "A" fail.
        /// </summary>
        public static bool IsValidDtmfKey(string digit)
        {
            return digit != null && digit.Length == 1 && s_dtmfKeys.IndexOf(digit) >= 0;
        }

        /// <summary>
        /// Pre-increments the matching counter and compares it with its maximum. With a maximum of
        /// 3, failures 1 to 3 return a retry state and the fourth returns the max state. Any
        /// exception other than the two counted types returns UnknownException, which GetMenuTasks
        /// faults with at once.
        /// </summary>
        private MenuState HandleRecognitionError(Exception recognitionException)
        {
            if (recognitionException is NoRecognitionException)
            {
                // Check for max
                if (++_curNoRecognitionErrors > _maxNoRecognitionErrors)
                {
                    return MenuState.RecognizeFailMaxRetries;
                }
                else
                {
                    return MenuState.RecognizeFailRetry;
                }
            }

            if (recognitionException is SilenceTimeOutException)
            {
                // Check for max
                if (++_curSilenceErrors > _maxSilenceErrors)
                {
                    return MenuState.SilenceMaxRetries;
                }
                else
                {
                    return MenuState.SilenceRetry;
                }
            }

            return MenuState.UnknownException;
        }

        /// <summary>
        /// A specific NextId for the exception type wins; otherwise the generic
        /// SilenceOrNoRecognitionErrorNextId is used. If only the generic key is set, both failure
        /// types go there. Other exception types return null, so the caller faults.
        /// </summary>
        private IvrNodeResult GetHandledExceptionResults(Exception ex)
        {
            // Check if generic result
            IvrNodeResult genericResult = GetResultByConfigKey("SilenceOrNoRecognitionErrorNextId");

            if (ex is SilenceTimeOutException)
            {
                return GetResultByConfigKey("SilenceErrorNextId") ?? genericResult;
            }

            if (ex is NoRecognitionException)
            {
                return GetResultByConfigKey("NoRecognitionErrorNextId") ?? genericResult;
            }

            return null;
        }

        /// <summary>
        /// An absent key, null value or empty string all yield null; otherwise the result carries
        /// the current SessionVars and the configured node id.
        /// </summary>
        private IvrNodeResult GetResultByConfigKey(string configKey)
        {
            ConfigValueObject configValue;
            if (_runtimeConfig.TryGetValue(configKey, out configValue)
                && configValue != null && !string.IsNullOrEmpty(configValue.StringVal))
            {
                return new IvrNodeResult(SessionVars, configValue.StringVal);
            }

            return null;
        }

        /// <summary>
        /// Requires a NextId, then serializes the whole choice dictionary to JSV as the phrase's
        /// semantic value, so GetResults can rebuild the choice settings from the recognition
        /// result alone.
        /// </summary>
        private void AddMenuChoice(Choices choices, string phrase, Dictionary<string, ConfigValueObject> result)
        {
            // Check for mandatory values
            if (string.IsNullOrEmpty(ConfigValueHelper.GetSafeString("NextId", result)))
            {
                throw new ArgumentException(string.Format("Missing mandatory '{0}' for '{1}'", "NextId", phrase));
            }

            string tobeStoredInGrammar = result.ToJsv();
            choices.Add(new GrammarBuilder(new SemanticResultValue(phrase, tobeStoredInGrammar)));
        }

        /// <summary>
        /// One alternative per configured key, each of which must be a single valid DTMF key. The
        /// grammar's Name is a JSV-encoded GrammarDto holding the menu-choice name and ambiguity
        /// flag, and its priority is the shared menu-choice priority.
        /// </summary>
        private Grammar BuildDtmfMenuChoiceGrammar(Dictionary<string, Dictionary<string, ConfigValueObject>> menuChoiceDtmfDictDict, bool enableMenuAmbiguity)
        {
            Choices choices = new Choices();

            // Loop them one by one
            foreach (KeyValuePair<string, Dictionary<string, ConfigValueObject>> dtmfToResult in menuChoiceDtmfDictDict)
            {
                string dtmf = dtmfToResult.Key;
                Dictionary<string, ConfigValueObject> result = dtmfToResult.Value;

                // Check that single dtmf key
                if (!IsValidDtmfKey(dtmf))
                {
                    throw new ArgumentException("Invalid DTMF input: " + dtmf);
                }

                AddMenuChoice(choices, dtmf, result);
            }

            var builder = new GrammarBuilder(choices);
            // Set culture (does not support en-GB)
            if (_cultureInfo != null)
            {
                builder.Culture = _cultureInfo;
            }

            Grammar grammar = new Grammar(builder);
            GrammarDto dto = new GrammarDto()
            {
                Name = AsyncRecognizerBase.MenuChoiceGrammarName,
                EnableMenuAmbiguity = enableMenuAmbiguity
            };
            grammar.Name = dto.ToJsv();
            grammar.Priority = AsyncRecognizerBase.MenuChoiceGrammarPriority;
            return grammar;
        }

        private Grammar BuildSpeechMenuChoiceGrammar(Dictionary<string, Dictionary<string, ConfigValueObject>> menuChoiceSpeechDictDict, bool enableMenuAmbiguity)
        {
            Choices choices = new Choices();

            // Loop them one by one
            foreach (KeyValuePair<string, Dictionary<string, ConfigValueObject>> wordsToResult in menuChoiceSpeechDictDict)
            {
                string wordsString = wordsToResult.Key;
                Dictionary<string, ConfigValueObject> result = wordsToResult.Value;

                if (string.IsNullOrEmpty(wordsString))
                {
                    throw new ArgumentException("null/empty words list");
                }

                // Only the whole string is trimmed before splitting, so "yes,yeah" gives two
                // phrases while "yes, yeah" gives "yes" and " yeah"; all alternatives map to the
                // same result.
                foreach (string words in wordsString.Trim().Split(','))
                {
                    AddMenuChoice(choices, words, result);
                }
            }

            var builder = new GrammarBuilder(choices);
            // Set culture (does not support en-GB)
            if (_cultureInfo != null)
            {
                builder.Culture = _cultureInfo;
            }

            Grammar grammar = new Grammar(builder);
            GrammarDto dto = new GrammarDto()
            {
                Name = "SpeechMenuChoiceGrammar",
                EnableMenuAmbiguity = enableMenuAmbiguity
            };

            grammar.Name = dto.ToJsv();
            grammar.Priority = AsyncRecognizerBase.MenuChoiceGrammarPriority;
            return grammar;
        }

        /// <summary>
        /// Builds a key-sequence grammar. The first key excludes the termination tone and, unless
        /// menu ambiguity is enabled, every DTMF menu-choice key, so a number never begins with a
        /// menu key. Later keys exclude only the termination tone. Example: choices 1 and 2, tone
        /// "#", lengths 3 to 5: first key from 0, 3 to 9 and *, then 2 to 4 keys from 0 to 9 and *.
        /// </summary>
        private Grammar BuildNumberInputGrammar(GrammarDto grammarDto, string terminationTone)
        {
            IEnumerable<string> allDtmfMinusTerm = null;
            if (!string.IsNullOrEmpty(terminationTone))
            {
                allDtmfMinusTerm = DtmfKeysArray.Where(x => x != terminationTone);
            }
            else
            {
                allDtmfMinusTerm = DtmfKeysArray;
            }

            var source = _menuChoiceDtmf;
            IEnumerable<string> firstKeyDtmf = null;
            if (source != null && !grammarDto.EnableMenuAmbiguity)
            {
                // Except also works with _menuChoiceDtmf holding keys that are not DTMF keys; they
                // simply remove nothing.
                firstKeyDtmf = allDtmfMinusTerm.Except(source.Keys);
            }
            else
            {
                firstKeyDtmf = allDtmfMinusTerm;
            }

            GrammarBuilder firstKeyBuilder = new GrammarBuilder(new Choices(firstKeyDtmf.ToArray()));

            // Set culture (does not support en-GB)
            if (_cultureInfo != null)
            {
                firstKeyBuilder.Culture = _cultureInfo;
            }

            // With both lengths equal to 1, only the first key is allowed. Otherwise the repeat
            // range is shifted down by one for the first key, so regex mode (1 to 30) allows 0 to
            // 29 further keys.
            if (grammarDto.MinLength > 1 || grammarDto.MaxLength > 1)
            {
                GrammarBuilder remaningKeys = new GrammarBuilder(new Choices(allDtmfMinusTerm.ToArray()),
                    grammarDto.MinLength - 1, grammarDto.MaxLength - 1);
                if (_cultureInfo != null)
                {
                    remaningKeys.Culture = _cultureInfo;
                }

                firstKeyBuilder.Append(remaningKeys);
            }

            Grammar tempGrammar = new Grammar(firstKeyBuilder);
            // The DTO, including any regex and replacement, is stored in the grammar's Name, which
            // GetResults decodes to post-process the recognized digits.
            tempGrammar.Name = grammarDto.ToJsv();
            tempGrammar.Priority = AsyncRecognizerBase.NumberInputGrammarPriority;

            return tempGrammar;
        }

        /// <summary>
        /// Reads the menu-choice and number-input settings from the runtime config and builds each
        /// grammar whose inputs are present. Length settings take precedence over a regex; speech
        /// number input is built only when enabled, and then from the same DTO, as a separate
        /// grammar instance.
        /// </summary>
        private void BuildGrammars()
        {
            ConfigValueObject configValue;

            int numberInputMinLength = 0;
            int numberInputMaxLength = 0;

            if (_runtimeConfig.TryGetValue("MenuChoiceDtmf", out configValue))
            {
                _menuChoiceDtmf = configValue.StringDictDict;
            }

            if (_runtimeConfig.TryGetValue("MenuChoiceSpeech", out configValue))
            {
                _menuChoiceSpeech = configValue.StringDictDict;
            }

            if (_runtimeConfig.TryGetValue("NumberInputMinLength", out configValue))
            {
                if (configValue.IntVal != null)
                {
                    numberInputMinLength = configValue.IntVal.Value;
                }
            }

            if (_runtimeConfig.TryGetValue("NumberInputMaxLength", out configValue))
            {
                if (configValue.IntVal != null)
                {
                    numberInputMaxLength = configValue.IntVal.Value;
                }
            }

            string numberInputRegcommand = ConfigValueHelper.GetSafeString("NumberInputRegex", _runtimeConfig);
            bool enableMenuAmbiguity;
            // Menu ambiguity defaults to false, in which case menu keys are removed from the first
            // position of number input.
            ConfigValueHelper.GetBoolOrDefault("EnableMenuAmbiguity", _runtimeConfig, false, out enableMenuAmbiguity);

            ////
            //// Menu grammar
            ////

            // DTMF
            if (_menuChoiceDtmf != null && _menuChoiceDtmf.Count > 0)
            {
                _dtmfMenuChoiceGrammar = BuildDtmfMenuChoiceGrammar(_menuChoiceDtmf, enableMenuAmbiguity);
            }

            // Speech
            if (_menuChoiceSpeech != null && _menuChoiceSpeech.Count > 0)
            {
                _speechMenuChoiceGrammar = BuildSpeechMenuChoiceGrammar(_menuChoiceSpeech, enableMenuAmbiguity);
            }

            ////
            //// Number input grammars
            ////
            bool enableSpeechNumberInput;
            ConfigValueHelper.GetBoolOrDefault("EnableSpeechNumberInput", _runtimeConfig, false, out enableSpeechNumberInput);
            string terminationTone = ConfigValueHelper.GetSafeString("TerminationTone", _runtimeConfig);

            // Number input grammar
            if (numberInputMinLength != 0 && numberInputMaxLength != 0)
            {
                GrammarDto grammarDto = new GrammarDto()
                {
                    Name = AsyncRecognizerBase.NumberInputGrammarName,
                    MinLength = numberInputMinLength,
                    MaxLength = numberInputMaxLength,
                    EnableMenuAmbiguity = enableMenuAmbiguity
                };

                _dtmfNumberInputGrammar = BuildNumberInputGrammar(grammarDto, terminationTone);

                if (enableSpeechNumberInput)
                {
                    // A separate instance is needed because the DTMF and speech recognizers each
                    // load their own grammar and GetResults matches the grammar by reference.
                    _speechNumberInputGrammar = BuildNumberInputGrammar(grammarDto, terminationTone);
                }
            }
            else if (!string.IsNullOrEmpty(numberInputRegcommand))
            {
                string numberInputReplaceRegex = ConfigValueHelper.GetSafeString("NumberInputReplaceRegex", _runtimeConfig);
                GrammarDto grammarDto =
                    new GrammarDto()
                    {
                        Name = AsyncRecognizerBase.NumberInputGrammarName,
                        MinLength = 1,
                        MaxLength = 30,
                        Regex = numberInputRegcommand,
                        RegexReplace = numberInputReplaceRegex,
                        EnableMenuAmbiguity = enableMenuAmbiguity
                    };

                _dtmfNumberInputGrammar = BuildNumberInputGrammar(grammarDto, terminationTone);

                if (enableSpeechNumberInput)
                {
                    _speechNumberInputGrammar = BuildNumberInputGrammar(grammarDto, terminationTone);
                }
            }
        }

        /// <summary>
        /// Checks the static node config before any call: the regex compiles, the termination key
        /// is valid, at least one input kind is configured, length and regex modes are exclusive,
        /// replacement needs a regex, choices are well formed, lengths are set together and
        /// ordered, and number input has a NextId.
        /// </summary>
        public override void Validate()
        {
            base.Validate();

            var ourConfig = NodeConfig.Config;
            ConfigValueObject configValue;

            Dictionary<string, Dictionary<string, ConfigValueObject>> menuChoiceDtmfDictDict = null;
            Dictionary<string, Dictionary<string, ConfigValueObject>> menuChoiceSpeechDictDict = null;
            int numberInputMinLength = 0;
            int numberInputMaxLength = 0;

            if (ourConfig.TryGetValue("MenuChoiceDtmf", out configValue))
            {
                menuChoiceDtmfDictDict = configValue.StringDictDict;
            }

            if (ourConfig.TryGetValue("MenuChoiceSpeech", out configValue))
            {
                menuChoiceSpeechDictDict = configValue.StringDictDict;
            }

            if (ourConfig.TryGetValue("NumberInputMinLength", out configValue))
            {
                if (configValue.IntVal != null)
                {
                    numberInputMinLength = configValue.IntVal.Value;
                }
            }

            if (ourConfig.TryGetValue("NumberInputMaxLength", out configValue))
            {
                if (configValue.IntVal != null)
                {
                    numberInputMaxLength = configValue.IntVal.Value;
                }
            }

            string numberInputRegcommand = ConfigValueHelper.GetSafeString("NumberInputRegex", ourConfig);
            string numberInputReplaceRegex = ConfigValueHelper.GetSafeString("NumberInputReplaceRegex", ourConfig);

            if (!string.IsNullOrEmpty(numberInputRegcommand))
            {
                try
                {
                    // Matching against an empty string forces the pattern to be parsed, so a
                    // malformed regex fails here instead of during a call.
                    Regex.IsMatch(string.Empty, numberInputRegcommand);
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(string.Format("Invalid regular expression '{0}'", numberInputRegcommand),
                        ex);
                }
            }

            string nextNodeId = ConfigValueHelper.GetSafeString("NextId", ourConfig);
            string terminationTone = ConfigValueHelper.GetSafeString("TerminationTone", ourConfig);

            if (!string.IsNullOrEmpty(terminationTone) && !IsValidDtmfKey(terminationTone))
            {
                throw new ArgumentException(string.Format("Invalid termination tone '{0}'", terminationTone));
            }

            // Either menu choices must be defined or numbers must be defined
            if ((menuChoiceDtmfDictDict == null || menuChoiceDtmfDictDict.Count == 0) &&
                (menuChoiceSpeechDictDict == null || menuChoiceSpeechDictDict.Count == 0) &&
                ((numberInputMinLength == 0 || numberInputMaxLength == 0) && string.IsNullOrEmpty(numberInputRegcommand)))
            {
                throw new ArgumentException(
                    string.Format("At least one of ('{0}' or '{1}') or ((both '{2}' and '{3}') or '{4}') is required",
                        "MenuChoiceDtmf", "MenuChoiceSpeech", "NumberInputMinLength",
                        "NumberInputMaxLength", "NumberInputRegex"));
            }

            // Regex mode fixes the lengths itself (1 to 30 in BuildGrammars), so explicit lengths
            // next to a regex are rejected.
            if (!string.IsNullOrEmpty(numberInputRegcommand) && (numberInputMinLength != 0 || numberInputMaxLength != 0))
            {
                throw new ArgumentException(string.Format("'{0}' or '{1}' cannot be set if '{2}' is set",
                    "NumberInputMinLength", "NumberInputMaxLength",
                    "NumberInputRegex"));
            }

            if (!string.IsNullOrEmpty(numberInputReplaceRegex) && string.IsNullOrEmpty(numberInputRegcommand))
            {
                throw new ArgumentException(string.Format("'{0}' can only be set if '{1}' is set",
                    "NumberInputReplaceRegex", "NumberInputRegex"));
            }

            if (menuChoiceDtmfDictDict != null)
            {
                ValidateMenuChoice(menuChoiceDtmfDictDict);
                // Key conflicts between menu choices and number input are checked whenever number
                // input is configured in either mode; the regex overlap check only runs in regex
                // mode.
                if ((numberInputMinLength > 0 && numberInputMaxLength > 0) || !string.IsNullOrEmpty(numberInputRegcommand))
                {
                    ValidateMenuChoiceAndNumberInput(menuChoiceDtmfDictDict, terminationTone);
                }

                if (!string.IsNullOrEmpty(numberInputRegcommand))
                {
                    ValidateMenuChoiceAndNumberInputRegex(menuChoiceDtmfDictDict, numberInputRegcommand);
                }
            }

            if (menuChoiceSpeechDictDict != null)
            {
                ValidateMenuChoice(menuChoiceSpeechDictDict);
            }

            // Exactly one of the two lengths being non-zero is rejected; both zero means
            // length-based number input is off.
            if ((numberInputMinLength != 0 && numberInputMaxLength == 0) ||
                (numberInputMinLength == 0 && numberInputMaxLength != 0))
            {
                throw new ArgumentException(string.Format("Both '{0}' and '{1}' must be set or clear",
                    "NumberInputMinLength", "NumberInputMaxLength"));
            }

            // Number input has no per-choice NextId, so GetResults uses the node's default NextId,
            // which must therefore exist.
            if (!string.IsNullOrEmpty(numberInputRegcommand) || (numberInputMinLength != 0 && numberInputMaxLength != 0))
            {
                if (string.IsNullOrEmpty(nextNodeId))
                {
                    throw new ArgumentException(
                        string.Format("'{0}' must be specified if both '{1}' and '{2}' or '{3} are set",
                            "NextId", "NumberInputMinLength",
                            "NumberInputMaxLength", "NumberInputRegex"));
                }
            }

            // Example: min 5 and max 3 throws; both 0 passes because number input is then off or
            // in regex mode.
            if (numberInputMinLength > numberInputMaxLength)
            {
                throw new ArgumentException(string.Format("'{0}' cannot be larger than '{1}'", "NumberInputMinLength", "NumberInputMaxLength"));
            }
        }

        /// <summary>
        /// Each choice needs a non-empty settings dictionary with a non-empty string NextId; this
        /// runs for both the DTMF and the speech choices.
        /// </summary>
        private void ValidateMenuChoice(Dictionary<string, Dictionary<string, ConfigValueObject>> menuChoice)
        {
            foreach (KeyValuePair<string, Dictionary<string, ConfigValueObject>> dtmfToResult in menuChoice)
            {
                if (dtmfToResult.Value == null || dtmfToResult.Value.Count == 0)
                {
                    throw new ArgumentNullException(string.Format("Null/empty dictionary for '{0}' key '{1}'", "MenuChoiceDtmf", dtmfToResult.Key));
                }

                ConfigValueObject cfgObj;
                if (!dtmfToResult.Value.TryGetValue("NextId", out cfgObj))
                {
                    throw new ArgumentException(string.Format("Missing '{0}' for '{1}' key '{2}'", "NextId", "MenuChoiceDtmf", dtmfToResult.Key));
                }

                if (string.IsNullOrEmpty(cfgObj.StringVal))
                {
                    throw new ArgumentException(string.Format("Null/empty '{0}' for '{1}' key '{2}'", "NextId", "MenuChoiceDtmf", dtmfToResult.Key));
                }
            }
        }

        private void ValidateMenuChoiceAndNumberInput(Dictionary<string, Dictionary<string, ConfigValueObject>> menuChoice, string terminationTone)
        {
            // If the menu uses all twelve keys, BuildNumberInputGrammar would have no first key
            // left, so number input is refused.
            if (DtmfKeysArray.Except(menuChoice.Keys).Count() == 0)
            {
                throw new ArgumentException("The defined menu choices include all dtmf keys, therefore a number input cannot be defined");
            }

            // A key that both ends a number and selects a menu choice would be ambiguous, so the
            // two may not overlap.
            if (!string.IsNullOrEmpty(terminationTone) && menuChoice.Keys.Contains(terminationTone))
            {
                throw new ArgumentException(string.Format("DTMF key '{0}' cannot be used both as a menu choice value and a termination key", terminationTone));
            }
        }

        /// <summary>
        /// Rejects any DTMF choice key that the number regex matches; the match is unanchored
        /// unless the pattern anchors itself, so a pattern of one digit class matches key "1" and
        /// throws.
        /// </summary>
        private void ValidateMenuChoiceAndNumberInputRegex(Dictionary<string, Dictionary<string, ConfigValueObject>> menuChoice, string numberInputRegexStr)
        {
            foreach (string key in menuChoice.Keys)
            {
                // Regex is valid already
                if (Regex.IsMatch(key, numberInputRegexStr))
                {
                    throw new ArgumentException(string.Format("The input '{0}' matches both a menu choice and the number input regex '{1}'", key, numberInputRegexStr));
                }
            }
        }

        /// <summary>
        /// Routes the result by the grammar instance that matched. Menu choices decode the stored
        /// JSV settings, set ResultText, ResultSemantics and ResultFriendlyName, and apply any tree
        /// overrides. Number input goes to the default NextId with spaces removed and an optional
        /// regex replacement. Both raise a MenuResult progress event; any other grammar throws.
        /// </summary>
        private IvrNodeResult GetResults(RecognitionResult recognitionResult)
        {
            if (recognitionResult == null || string.IsNullOrEmpty(recognitionResult.Text))
            {
                throw new NoRecognitionException("Unexpected null/empty RecognitionResult");
            }

            // Check if menu choice result
            if (recognitionResult.Grammar == _dtmfMenuChoiceGrammar ||
                recognitionResult.Grammar == _speechMenuChoiceGrammar)
            {
                // We now must have semantics
                if (recognitionResult.Semantics == null || recognitionResult.Semantics.Value == null)
                {
                    throw new NoRecognitionException("Null recognition semantics value");
                }

                Dictionary<string, ConfigValueObject> menuChoiceResult;
                try
                {
                    // The semantic value is the JSV written by AddMenuChoice, so decoding returns
                    // that choice's own settings dictionary.
                    menuChoiceResult = (recognitionResult.Semantics.Value as string).FromJsv<Dictionary<string, ConfigValueObject>>();
                }
                catch (Exception ex)
                {
                    log.WarnException("Error decoding JSV semantics value", ex);
                    throw;
                }

                string nextId = ConfigValueHelper.GetSafeString("NextId", menuChoiceResult);
                if (string.IsNullOrEmpty(nextId))
                {
                    throw new ArgumentException(string.Format("Null/empty '{0}' in menuChoiceResult", "NextId"));
                }

                IvrNodeResult result = new IvrNodeResult(SessionVars, nextId);

                // Report sequential events
                EventData eventData = new EventData();

                result.SessionVars["ResultText"] = recognitionResult.Text;
                result.SessionVars["ResultTextRaw"] = recognitionResult.Text;
                eventData.Add(ProgressDataType.RecognizeResultText, recognitionResult.Text);
                eventData.Add(ProgressDataType.RecognizeConfidence, recognitionResult.Confidence);

                string semanticValue = ConfigValueHelper.GetSafeString("MenuChoiceValue", menuChoiceResult);
                if (!string.IsNullOrEmpty(semanticValue))
                {
                    result.SessionVars["ResultSemantics"] = semanticValue;
                    eventData.Add(ProgressDataType.RecognizeResultSemantic, semanticValue);
                }
                else
                {
                    // Removing the key, instead of leaving it alone, keeps a value from an earlier
                    // result from reaching later nodes when this choice has none.
                    result.SessionVars.Remove("ResultSemantics");
                }

                string friendlyName = ConfigValueHelper.GetSafeString("MenuChoiceFriendlyName", menuChoiceResult);
                if (!string.IsNullOrEmpty(friendlyName))
                {
                    result.SessionVars["ResultFriendlyName"] = friendlyName;
                    eventData.Add(ProgressDataType.RecognizeResultFriendlyName, friendlyName);
                }
                else
                {
                    result.SessionVars.Remove("ResultFriendlyName");
                }

                ChangeIvrTreeSettings(menuChoiceResult);

                CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.MenuResult, eventData));
                return result;
            }

            // Number input
            if (recognitionResult.Grammar == _dtmfNumberInputGrammar ||
                recognitionResult.Grammar == _speechNumberInputGrammar)
            {
                // DTMF: Remove any spaces inserted into DTMFS "1 2" --> "12"
                // Speech: Remove any spaces
                string replacedSpaces = recognitionResult.Text.Replace(" ", string.Empty);

                // Leave node to downstream node
                IvrNodeResult result = new IvrNodeResult(SessionVars, GetDefaultNextId());

                result.SessionVars["ResultText"] = replacedSpaces;
                result.SessionVars["ResultTextRaw"] = recognitionResult.Text;
                // Report sequential events
                EventData ed = new EventData();
                ed.Add(ProgressDataType.RecognizeResultText, recognitionResult.Text);
                ed.Add(ProgressDataType.RecognizeConfidence, recognitionResult.Confidence);

                // Check if regex semantics should be applied
                string semanticOutput = replacedSpaces;
                string grammarName = recognitionResult.Grammar.Name;
                if (!string.IsNullOrEmpty(grammarName))
                {
                    GrammarDto grammarDto = null;
                    try
                    {
                        grammarDto = grammarName.FromJsv<GrammarDto>();
                        if (grammarDto != null && !string.IsNullOrEmpty(grammarDto.Regex) && !string.IsNullOrEmpty(grammarDto.RegexReplace))
                        {
                            // Example: Regex "^0(\d+)$" with RegexReplace "$1" turns "0123" into
                            // "123" in ResultSemantics. A non-matching input is logged and keeps
                            // the digits unchanged.
                            Regex regex = new Regex(grammarDto.Regex);
                            if (!regex.IsMatch(replacedSpaces))
                            {
                                // Should not happen
                                log.Error("Recognizing grammar is regex '{0}' but input '{1}' does not match", grammarDto.Regex, replacedSpaces);
                            }
                            else
                            {
                                string beforeReplace = semanticOutput;
                                semanticOutput = regex.Replace(replacedSpaces, grammarDto.RegexReplace);
                                log.Debug("Regex replacing number input semantic value '{0}' --> '{1}'", beforeReplace, semanticOutput);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A name that cannot be decoded is logged, and the plain digits remain the
                        // semantic value.
                        log.WarnException(ex, "Failed to JSV decode grammar name '{0}'", recognitionResult.Grammar.Name);
                    }
                }

                result.SessionVars["ResultSemantics"] = semanticOutput;
                ed.Add(ProgressDataType.RecognizeResultSemantic, semanticOutput);

                // For number input the friendly name is the raw recognized text, spaces included.
                result.SessionVars["ResultFriendlyName"] = recognitionResult.Text;
                ed.Add(ProgressDataType.RecognizeResultFriendlyName, recognitionResult.Text);

                CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.MenuResult, ed));
                return result;
            }

            // Reached when the grammar is none of the four stored instances; thrown out of the
            // iterator, this fails the node and is not retried.
            throw new NoRecognitionException("Unexpected Grammar in RecognitionResult");
        }

        /// <summary>
        /// Applies a chosen menu entry's overrides to the whole tree. Prompt entries go into
        /// IvrTreePrompts and the other keys into StaticIvrTreeDefaultValues, each overwritten only
        /// when the data differs and added when missing, so nodes run after this menu see the new
        /// values.
        /// </summary>
        private void ChangeIvrTreeSettings(Dictionary<string, ConfigValueObject> newIvrTreeConfig)
        {
            // Look for any combined prompt objects e.g. "MainPrompt|value" - extract "value" separated by the first pipe
            // and delete the whole "MainPrompt|value" object
            foreach (KeyValuePair<string, ConfigValueObject> extraPromptConfig in IvrHelper.GetAndRemovePrompts(newIvrTreeConfig).ToList())
            {
                if (_ivrStateMachineConfiguration.IvrTreePrompts.ContainsKey(extraPromptConfig.Key))
                {
                    if (ConfigValueObjectHelper.DataEqual(extraPromptConfig.Value, _ivrStateMachineConfiguration.IvrTreePrompts[extraPromptConfig.Key]))
                    {
                        log.Debug("Menu change setting: Prompt '{0}' is equal to IVR tree value. Ignoring", extraPromptConfig.Key);
                        continue;
                    }
                    else
                    {
                        log.Info("Menu change setting: Changing prompt '{0}'", extraPromptConfig.Key);
                        _ivrStateMachineConfiguration.IvrTreePrompts[extraPromptConfig.Key] = extraPromptConfig.Value;
                    }
                }
                else
                {
                    // Just add the prompt even though it did not exist to begin with
                    log.Info("Menu change setting: Prompt '{0}' does not exist in default IVR values. Adding it", extraPromptConfig.Key);
                    _ivrStateMachineConfiguration.IvrTreePrompts[extraPromptConfig.Key] = extraPromptConfig.Value;
                }
            }

            // Set new config
            //
            foreach (KeyValuePair<string, ConfigValueObject> newTreeConfig in newIvrTreeConfig)
            {
                // Any defined option will change the currently pending outgoing transition
                // Unless it is the NextId/UserData which are prefixed and will be set in the actual incomming transition
                if (newTreeConfig.Key == "NextId" || newTreeConfig.Key == "UserData")
                {
                    continue;
                }

                // Values that need expansion at run time are not stored as defaults; they are
                // logged and skipped.
                if (ConfigValueHelper.ShouldTryExpand(newTreeConfig.Value))
                {
                    log.Warn("Menu change setting: Changing '{0}' to dynamic value is not supported. Ignoring", newTreeConfig.Key);
                    continue;
                }

                ConfigValueObject currentConfig;
                if (_ivrStateMachineConfiguration.StaticIvrTreeDefaultValues.TryGetValue(newTreeConfig.Key, out currentConfig))
                {
                    if (ConfigValueObjectHelper.DataEqual(currentConfig, newTreeConfig.Value))
                    {
                        log.Debug("Menu change setting: Config value '{0}' is equal to IVR value. Ignoring", newTreeConfig.Key);
                        continue;
                    }
                    else
                    {
                        log.Info("Menu change setting: Changing config value '{0}'", newTreeConfig.Key);
                        _ivrStateMachineConfiguration.StaticIvrTreeDefaultValues[newTreeConfig.Key] = newTreeConfig.Value;
                    }
                }
                else
                {
                    _ivrStateMachineConfiguration.StaticIvrTreeDefaultValues[newTreeConfig.Key] = newTreeConfig.Value;
                }
            }
        }
    }
}
