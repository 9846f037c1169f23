/*
 * Defines the result an IVR node hands back (the next node id plus the session variables) and the
 * abstract base that every IVR node derives from. The constructor checks the node config and gets
 * the database context and language/voice service, either from the call session's endpoint or,
 * when there is no session, from the application resolved through ServiceStack.
 * InitRuntimeConfiguration builds the per-run state. It expands session-variable tokens in the
 * node config into RuntimeConfig, fills in missing optional arguments from IVR-level defaults,
 * normalizes language and voice, and builds a PromptBuilder for each prompt. GetDefaultNextId,
 * GetErrorNextId and the call-leg helpers read RuntimeConfig, so they see nothing until that
 * method has run. Validate, GetPossibleNextIdList and ValidateSipUriConfig read the unexpanded
 * node config instead.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ivr.ServiceModel.Types;
using Ivr.Platform;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Signaling;
using Ivr.Helpers;
using Ivr.Common.IvrConfig;
using Ivr.AsyncSpeech;
using Microsoft.Speech.Synthesis;
using NLog;

namespace Ivr.IvrTree
{
    /// <summary>
    /// Pairs the id of the node to run next with the session variables; it keeps the same
    /// dictionary reference it was given, so later changes to that dictionary show through
    /// SessionVars.
    /// </summary>
    internal class IvrNodeResult
    {
        private Dictionary<string, string> _sessionVars;
        private string _nextId;

        public string NextId { get { return _nextId; } }
        public Dictionary<string, string> SessionVars { get { return _sessionVars; } }

        public IvrNodeResult(Dictionary<string, string> sessionVars, string nextId)
        {
            _sessionVars = sessionVars;
            _nextId = nextId;
        }
    }

    /// <summary>
    /// IVR State Machine Node base class. 
    /// </summary>
    internal abstract class IvrNode
    {
        private static NLog.Logger log = LogManager.GetCurrentClassLogger();

        private AvCallReceiveSession _callSession;
        protected IvrNodeConfig _nodeConfig;
        /// <summary>
        /// Per-run config built by InitRuntimeConfiguration from the node config plus IVR defaults;
        /// empty until that method runs.
        /// </summary>
        protected Dictionary<string, ConfigValueObject> _runtimeConfig;
        /// <summary>
        /// Prompt name to built PromptBuilder, filled at the end of InitRuntimeConfiguration.
        /// </summary>
        protected Dictionary<string, PromptBuilder> _runtimePrompts;
        /// <summary>
        /// Set by InitRuntimeConfiguration and null before it.
        /// </summary>
        private Dictionary<string, string> _sessionVars;
        protected IvrStateMachineConfiguration _ivrStateMachineConfiguration;
        private Dictionary<string, ConfigValueObject> _origUnexpandedConfig;
        protected DbServices.Context _dbContext;
        protected LanguageAndVoice _languageAndVoice;

        /////////////////////
        // Abstract members
        public abstract IvrActions NodeType { get; }
        /// <summary>
        /// Names that Validate requires to be present and non-null in the node config.
        /// </summary>
        public abstract string[] MandatoryArgs { get; }
        /// <summary>
        /// Names that InitRuntimeConfiguration fills from IVR-level prompts or defaults when the
        /// node config lacks them.
        /// </summary>
        public abstract string[] OptionalArgs { get; }
        public abstract void Initialize();
        public abstract Task<IvrNodeResult> RunAsync();
        /// <summary>
        /// Null until InitRuntimeConfiguration has stored the caller's dictionary.
        /// </summary>
        public Dictionary<string, string> SessionVars { get { return _sessionVars; } }

        public abstract void Cleanup();

        ///////////////////
        // Virtual members
        public virtual bool IsLast { get { return false; } }

        public AvCallReceiveSession CallSession { get { return _callSession; } }
        public IvrNodeConfig NodeConfig { get { return _nodeConfig; } }
        public IvrStateMachineConfiguration StateMachineConfiguration { get { return _ivrStateMachineConfiguration; } }

        /// <summary>
        /// Id and Name come straight from the node config, which the constructor requires to be
        /// non-empty.
        /// </summary>
        public string Id { get { return _nodeConfig.Id; } }
        public string Name { get { return _nodeConfig.Name; } }
        public Dictionary<string, ConfigValueObject> RuntimeConfig { get { return _runtimeConfig; } }
        public Dictionary<string, PromptBuilder> RuntimePrompts { get { return _runtimePrompts; } }

        /// <summary>
        /// callSession may be null; the node then takes its database context and language/voice
        /// service from the application resolved through ServiceStack instead of from the call's
        /// endpoint.
        /// </summary>
        public IvrNode(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig)
        {
            _callSession = callSession;
            if (nodeConfig == null)
                throw new ArgumentNullException("nodeConfig");
            if (String.IsNullOrEmpty(nodeConfig.Id))
                throw new ArgumentException("Id");
            // A missing Config is replaced on the passed-in object itself, so later lookups and
            // enumerations need no null check; this happens before the Name check, so a config
            // rejected for its Name still comes back with Config set.
            if (nodeConfig.Config == null)
                nodeConfig.Config = new Dictionary<string, ConfigValueObject>();
            if (String.IsNullOrEmpty(nodeConfig.Name))
                throw new ArgumentException("Name");
            _nodeConfig = nodeConfig;

            _runtimeConfig = new Dictionary<string, ConfigValueObject>();
            _runtimePrompts = new Dictionary<string, PromptBuilder>();
            _origUnexpandedConfig = new Dictionary<string, ConfigValueObject>();
            if (_callSession != null)
            {
                // With a session, the database context and language/voice service are taken from
                // the endpoint behind the session manager.
                CallReceiveEndpointBase endpoint = _callSession.IvrCallSessionManager.IvrEndpoint;
                _dbContext = endpoint.DbContext;
                _languageAndVoice = endpoint.EndpointMgr.App.LanguageAndVoice;
            }
            else
            {
                // Without a session there is no endpoint, so the application is looked up instead;
                // a failed lookup or missing properties throw here rather than failing later
                // inside InitRuntimeConfiguration.
                Application app = ServiceStack.WebHost.Endpoints.EndpointHost.AppHost.TryResolve<Application>();
                if (app == null)
                {
                    throw new InvalidOperationException("Failed to resolve ivrApplication from ServiceStack");
                }
                if (app.DbContext == null || app.LanguageAndVoice == null)
                {
                    throw new ArgumentNullException("Unexpected null IVR application properties after ServiceStack resolve");
                }
                _dbContext = app.DbContext;
                _languageAndVoice = app.LanguageAndVoice;
            }
        }

        /// <summary>
        /// Utility method for derived classes that get the next ID in their mandatory arguments.
        /// </summary>
        /// <returns></returns>
        protected string GetDefaultNextId()
        {
            // Reads the expanded RuntimeConfig, so this returns null both before
            // InitRuntimeConfiguration and when the node has no "NextId".
            ConfigValueObject nextIdValueObject;
            if (!RuntimeConfig.TryGetValue("NextId", out nextIdValueObject))
            {
                return null;
            }
            return nextIdValueObject.StringVal;
        }

        public string GetErrorNextId()
        {
            // Same lookup as GetDefaultNextId, but for "ErrorNextId"; null when absent.
            ConfigValueObject errorNextIdValues;
            if (!RuntimeConfig.TryGetValue("ErrorNextId", out errorNextIdValues))
            {
                return null;
            }
            return errorNextIdValues.StringVal;
        }

        // Utility method for derived classes that get the list of next IDs in their mandatory/optional arguments
        public IEnumerable<string> GetPossibleNextIdList()
        {
            // Works on the unexpanded NodeConfig and uses the metadata for NodeType rather than
            // the MandatoryArgs property. Mandatory id entries must exist or an ArgumentException
            // is thrown, while optional ones are added only if present. The list is not
            // deduplicated.
            List<string> nextIdList = new List<string>();
            foreach (string id in IvrConfigMetadata.ActionMetadata[NodeType].MandatoryConfig)
            {
                if (IvrConfigMetadata.ConfigValueMetadata[id].IsIvrId)
                {
                    ConfigValueObject configString;
                    if (NodeConfig.Config.TryGetValue(id, out configString))
                    {
                        nextIdList.Add(configString.StringVal);
                    }
                    else
                    {
                        throw new ArgumentException("Missing mandatory arg: ", id);
                    }
                }
            }
            foreach (string id in IvrConfigMetadata.ActionMetadata[NodeType].OptionalConfig)
            {
                if (IvrConfigMetadata.ConfigValueMetadata[id].IsIvrId)
                {
                    ConfigValueObject configString;
                    if (NodeConfig.Config.TryGetValue(id, out configString))
                    {
                        nextIdList.Add(configString.StringVal);
                    }
                }
            }
            // Ids nested inside dictionary-of-dictionary config values are appended after the
            // mandatory and optional ones.
            IEnumerable<string> stringDictDictPossibleNextIdList = GetStringDictDictPossibleNextIdList();
            nextIdList.AddRange(stringDictDictPossibleNextIdList);
            return nextIdList;
        }

        /// <summary>
        /// Scans every StringDictDict entry of the node config and collects inner values whose key
        /// has IsIvrId metadata. For example, outer entries "1" and "2" that map key K to "n5" and
        /// "n7", where K is an id key, add "n5" and "n7". Outer keys and non-id inner keys are
        /// ignored.
        /// </summary>
        private IEnumerable<string> GetStringDictDictPossibleNextIdList()
        {
            List<string> nextIdList = new List<string>();
            foreach (KeyValuePair<string, ConfigValueObject> kvp in this.NodeConfig.Config)
            {
                // Expect one of the ValueTypes with dict-of-dict
                if (kvp.Value.ValueType == ConfigValueTypes.StringDictDict)
                {
                    // A StringDictDict entry with no dictionary is treated as a config error
                    // instead of contributing nothing.
                    if (kvp.Value.StringDictDict == null)
                    {
                        throw new ArgumentNullException(
                            String.Format("Null StringDictDict value for key '{0}'", kvp.Key));
                    }

                    // Iterate over inner dictionary values only
                    foreach (Dictionary<string, ConfigValueObject> innerDict in kvp.Value.StringDictDict.Values)
                    {
                        foreach (KeyValuePair<string, ConfigValueObject> innerDictKeyValuePair in innerDict)
                        {
                            IvrConfigValueMetadata innerDictMetadata;
                            if (!IvrConfigMetadata.ConfigValueMetadata.TryGetValue(innerDictKeyValuePair.Key, out innerDictMetadata))
                            {
                                // An inner key unknown to the metadata cannot be classified, so it
                                // is only logged and skipped.
                                log.Warn("Unknown StringDictDict key: '{0}'. Ignoring", innerDictKeyValuePair.Key);
                                continue;
                            }

                            // Valid metadata
                            if (innerDictMetadata.IsIvrId)
                            {
                                // A known id key must carry a non-empty string value, because the
                                // result is used as a node id.
                                if (innerDictKeyValuePair.Value == null ||
                                    innerDictKeyValuePair.Value.ValueType != ConfigValueTypes.StringVal ||
                                    String.IsNullOrEmpty(innerDictKeyValuePair.Value.StringVal))
                                {
                                    throw new ArgumentException(
                                        String.Format("Null/empty/non-string StringDictDict key '{0}' value", innerDictKeyValuePair.Key));
                                }

                                nextIdList.Add(innerDictKeyValuePair.Value.StringVal);
                            }
                        }
                    }
                }
            }

            return nextIdList;
        }

        /// <summary>
        /// VirtualId is a unique string appended to the node ID to return a unique node ID, not defined in the in the IVR tree, for a virtual IVR node.
        /// </summary>
        /// <param name="virtualId"></param>
        /// <returns></returns>
        protected string CreateUniqueVirtualNodeId(string virtualId, int index)
        {
            // Plain concatenation with no separator, e.g. Id "menu", virtualId "_retry", index 2
            // gives "menu_retry2".
            return this.Id + virtualId + index.ToString();
        }

        /// <summary>
        /// The base returns null, not an empty sequence, so callers must check for null.
        /// </summary>
        public virtual IEnumerable<IvrNodeConfig> GetVirtualNodes()
        {
            return null;
        }

        /// <summary>
        /// Checks config values and heuristically ensures they are likely not going to cause runtime errors like missing required config values.
        /// This method is blocking.
        /// Note: This method should only assume that its object has been constructed.
        /// </summary>
        public virtual void Validate()
        {
            // Runs against the static node config. Each mandatory arg must exist and be non-null,
            // and then every value passes ConfigValueObjectHelper.SanityCheck and the global
            // per-key validation. Any failure is rethrown as an ArgumentException that names the
            // argument and keeps the original as its inner exception.
            foreach (string mandatoryArgName in MandatoryArgs)
            {
                ConfigValueObject valueObject;
                if (!_nodeConfig.Config.TryGetValue(mandatoryArgName, out valueObject))
                {
                    throw new ArgumentException(String.Format("Missing mandatory argument '{0}'", mandatoryArgName));
                }
                if (valueObject == null)
                {
                    throw new ArgumentException(String.Format("Null mandatory argument '{0}'", mandatoryArgName));
                }

                try
                {
                    ConfigValueObjectHelper.SanityCheck(valueObject);
                    Ivr.Common.Config.AppConfig.Instance.IvrGlobalConfig.Validate(mandatoryArgName, ConfigValueObjectHelper.GetData(valueObject));
                }
                catch (Exception e)
                {
                    throw new ArgumentException(String.Format("Illegal mandatory argument '{0}'", mandatoryArgName), e);
                }
            }

            // Do the same for all remaining non-mandatory config args (some may be redundant)
            var nonMandatoryArgNames = _nodeConfig.Config.Keys.Except(MandatoryArgs);
            // Covers every other key in the node config, whether or not it is listed in
            // OptionalArgs.
            foreach (string nonMandatoryArgName in nonMandatoryArgNames)
            {
                ConfigValueObject valueObject = _nodeConfig.Config[nonMandatoryArgName];
                try
                {
                    ConfigValueObjectHelper.SanityCheck(valueObject);
                    Ivr.Common.Config.AppConfig.Instance.IvrGlobalConfig.Validate(nonMandatoryArgName, ConfigValueObjectHelper.GetData(valueObject));
                }
                catch (Exception e)
                {
                    throw new ArgumentException(String.Format("Illegal non-mandatory argument '{0}'", nonMandatoryArgName), e);
                }
            }
        }

        protected void ValidateCallSession()
        {
            // For derived nodes that cannot work without a live call.
            if (_callSession == null)
                throw new ArgumentNullException("_callSession");
        }

        protected virtual void SetResultSessionVars()
        {
        }

        /// <summary>
        /// Replace session var tokens in non-prompt strings with session var
        /// values. This has to be done for all non-prompt tokens since only
        /// prompts are initialized just before the call and non-prompts can
        /// affect call behavior.
        /// </summary>
        /// <param name="sessionVars"></param>
        /// <returns></returns>
        public void InitRuntimeConfiguration(Dictionary<string, string> sessionVars,
            IvrStateMachineConfiguration ivrStateMachineConfiguration)
        {
            // Both are stored by reference, so the node shares the caller's session-variable
            // dictionary.
            _sessionVars = sessionVars;
            _ivrStateMachineConfiguration = ivrStateMachineConfiguration;
            Dictionary<string, ConfigValueObject> staticDefaultValues =
                ivrStateMachineConfiguration.StaticIvrTreeDefaultValues;
            Dictionary<string, ConfigValueObject> dynamicDefaultValues =
                ivrStateMachineConfiguration.DynamicIvrTreeDefaultValues;
            Dictionary<string, ConfigValueObject> ivrDefaultPromptValues =
                ivrStateMachineConfiguration.IvrTreePrompts;

            // Clearing first lets the method run again for a new run; without it the Add calls
            // below would throw on keys that already exist.
            _runtimeConfig.Clear();
            _runtimePrompts.Clear();
            foreach (KeyValuePair<string, ConfigValueObject> kvp in new Dictionary<string, ConfigValueObject>(_nodeConfig.Config))
            {
                // Only values the helper marks as expandable get their session-variable tokens
                // replaced; all others are stored as the same objects.
                if (ConfigValueHelper.ShouldTryExpand(kvp.Value))
                {
                    _runtimeConfig.Add(kvp.Key, IvrHelper.ExpandKeepingDirectText(kvp.Value, sessionVars));
                }
                else
                {
                    _runtimeConfig.Add(kvp.Key, kvp.Value);
                }
            }

            // Not all nodes will have prompts, but nodes with scripts may still referenece
            // prompts in code.
            Dictionary<string, ConfigValueObject> nodePrompts = IvrHelper.GetAndRemovePrompts(_runtimeConfig);

            // Fill in optional config shared by all node types
            foreach (string optionalArg in OptionalArgs)
            {
                // Check node-specific optional config first ... then check default IVR-level config
                if (!_runtimeConfig.ContainsKey(optionalArg))
                {
                    // Check IVR config and initialize
                    bool isPromptArg = false;
                    IvrConfigValueMetadata argMetadata;
                    // An optional arg missing from the metadata cannot be typed, so it is logged
                    // and left unset.
                    if (IvrConfigMetadata.ConfigValueMetadata.TryGetValue(optionalArg, out argMetadata))
                    {
                        if (argMetadata.IsPrompt)
                        {
                            isPromptArg = true;
                        }
                    }
                    else
                    {
                        // Likely a typo in IvrConfigMetadata or OptionalConfig, skip to next iteration
                        log.Warn("'{0}' not found in metadata", optionalArg);
                        continue;
                    }

                    if (isPromptArg)
                    {
                        // Prompt fallback order is the node's own prompt, then the IVR's
                        // IvrTreePrompts entry, and otherwise only a warning is logged.
                        if (!nodePrompts.ContainsKey(optionalArg))
                        {
                            ConfigValueObject globalPrompt;
                            if (ivrDefaultPromptValues.TryGetValue(optionalArg, out globalPrompt))
                            {
                                nodePrompts.Add(optionalArg, globalPrompt);
                            }
                            else
                            {
                                log.Warn("Optional prompt '{0}' not found in node and IVR", optionalArg);
                            }
                        }
                    }
                    else
                    {
                        ConfigValueObject argValue;
                        // Node-specific static/dynamic config always take precedence over IVR static/dynamic                        
                        if (staticDefaultValues.TryGetValue(optionalArg, out argValue))
                        {
                            _runtimeConfig.Add(optionalArg, argValue);
                        }
                        else if (dynamicDefaultValues.TryGetValue(optionalArg, out argValue))
                        {
                            _runtimeConfig.Add(optionalArg, ConfigValueHelper.Expand(argValue, sessionVars));
                        }
                        else if (argMetadata.HasDefaultValue)
                        {
                            // A missing arg that has a default value in metadata is only logged as
                            // an error and stays absent from RuntimeConfig; args without one are
                            // skipped silently.
                            log.Error("Optional config argument '{0}' with default value not found in node or in IVR",
                                optionalArg);
                        }
                    }
                }
            }

            // Stays null when the node and IVR defaults give no "Language", which later blocks
            // prompt building.
            string language = null;
            ConfigValueObject languageValue;
            if (_runtimeConfig.TryGetValue("Language", out languageValue))
            {
                string languageVal = languageValue.StringVal;
                // The requested language is resolved against the names of the database's virtual
                // languages, and RuntimeConfig is rewritten only when the resolved name differs.
                IEnumerable<string> availableLanguageKeys = _dbContext.GetVirtualLanguages().Select(l => l.Name);
                language = _languageAndVoice.GetLanguage(languageVal, availableLanguageKeys);
                if (languageVal != language)
                {
                    _runtimeConfig["Language"] = ConfigValueObjectHelper.Create(language);
                }
            }

            ConfigValueObject voiceNameValue;
            if (_runtimeConfig.TryGetValue("VoiceName", out voiceNameValue))
            {
                string voiceNameVal = voiceNameValue.StringVal;
                // Voice resolution uses the resolved language, which is still null when no
                // "Language" entry exists.
                string voiceName = _languageAndVoice.GetVoiceName(language, voiceNameVal);
                if (voiceNameVal != voiceName)
                {
                    _runtimeConfig["VoiceName"] = ConfigValueObjectHelper.Create(voiceName);
                }

                // If language key changes, the SpeechRecognitionId config value also changes
                string recognizerId = _languageAndVoice.GetSpeechRecognizerId(language);
                // Set whenever a VoiceName entry exists, even if the voice did not change, and
                // left unset otherwise.
                _runtimeConfig["SpeechRecognitionId"] = ConfigValueObjectHelper.Create(recognizerId);
            }

            // node-specific prompts override default ivr prompts
            // Also, the language must have been initialized at this point.
            if (nodePrompts.Count > 0)
            {
                // Prompts need a language to choose text and culture, so a node with prompts but
                // no language fails here.
                if (String.IsNullOrEmpty(language))
                {
                    throw new KeyNotFoundException(string.Format("Null/empty language key ('{0}')", "Language"));
                }
                // The culture and session vars are passed to BuildPrompt, so prompt tokens are
                // expanded now, at initialization, not when the prompt is played.
                var runtimeCulture = _languageAndVoice.GetCulture(language);
                // always add all prompts to runtimePrompts, so we don't need to check
                // if prompts exist in every RunAsync
                foreach (KeyValuePair<string, ConfigValueObject> worker in nodePrompts)
                {
                    PromptBuilder promptBuilder = IvrHelper.BuildPrompt(worker.Key, worker.Value,
                        _dbContext, language, runtimeCulture, sessionVars);
                    _runtimePrompts.Add(worker.Key, promptBuilder);
                }
            }
        }

        protected void ThrowIfNotEstablished()
        {
            // Checks the leg selected by RunOnOutCall in RuntimeConfig, which may be a null
            // out-call.
            AudioVideoCall call = GetInOrOutCall();
            if (call == null)
            {
                throw new InvalidOperationException("null call");
            }

            CallState state = call.State;
            if (state != CallState.Established)
            {
                throw new InvalidOperationException(
                    String.Format("Call is not established ('{0}')", state));
            }
        }

        protected void ValidateSipUriConfig(string configKey)
        {
            // Reads the unexpanded node config, so it can run before any session vars exist.
            string destination = ConfigValueHelper.GetSafeString(configKey, _nodeConfig.Config);
            if (String.IsNullOrEmpty(destination))
            {
                throw new ArgumentException(String.Format("Null/empty config val: '{0}'", configKey));
            }

            if (VarExpander.ShouldTryExpand(destination))
            {
                // The destination is only known after expansion, so it cannot be checked here
                return;
            }

            // A bare value matching PhoneRegex gets "tel:" only in this local copy for the parse
            // check; the stored config is not changed.
            if (!(destination.StartsWith("sip:", StringComparison.OrdinalIgnoreCase)
                || destination.StartsWith("tel:", StringComparison.OrdinalIgnoreCase)))
            {
                // Must be a normalized telephone number ... add tel:
                if (PlatformBase.PhoneRegex.IsMatch(destination))
                {
                    destination = "tel:" + destination;
                }
                else
                {
                    throw new ArgumentException(
                        String.Format("Invalid destination: '{0}'. Enter a valid SIP URI, TEL URI or phone number", destination));
                }
            }

            try
            {
                // The parser instance is not used; constructing it is the check, and any exception
                // becomes an ArgumentException naming the destination.
                SipUriParser parser = new SipUriParser(destination);
            }
            catch (Exception e)
            {
                throw new ArgumentException(String.Format("Invalid SIP URI: '{0}'", destination), e);
            }
        }

        /// <summary>
        /// Returns the value of the RunOnOutCall if it exists, or false if it doesn't exist.
        /// </summary>
        /// <returns></returns>
        protected bool IsRunOnOutCall()
        {
            // Anything but an explicit true, including a missing key or a run before
            // InitRuntimeConfiguration, selects the in-call.
            bool? isRunOnOutCall = ConfigValueHelper.GetSafeBool("RunOnOutCall", this._runtimeConfig);
            if (isRunOnOutCall.HasValue && isRunOnOutCall.Value)
            {
                return true;
            }
            // Note: Any other option means the default InCall will be returned
            return false;
        }

        /// <summary>
        /// Requires a non-null call session; the returned out-call may be null, which
        /// ThrowIfNotEstablished reports.
        /// </summary>
        protected AudioVideoCall GetInOrOutCall()
        {
            if (IsRunOnOutCall())
            {
                return _callSession.CurrentOutCall;
            }
            return _callSession.InCall;
        }

        protected AsyncSpeechSynthsizer GetInOrOutSpeechSynthsizer(string voiceName)
        {
            // Uses the same in/out choice as GetInOrOutCall, so speech goes to the leg that was
            // checked.
            return _callSession.GetOrInitSpeechSynthesizer(voiceName, IsRunOnOutCall());
        }
    }
}
