/*
 * Gives code running inside an IvrScript node one host object for working with the call. It can
 * build node configurations, run them on the same call, read and write session variables and
 * signaling headers, create web requests and query presence. The builder methods return
 * IvrNodeConfig objects whose ids and next ids are a fixed placeholder. RunNode turns such a
 * config into a live node that shares the script node's session variables and state machine
 * configuration. Outcomes reach the owning script node through SetScriptResult or SetScriptError,
 * and dynamic callbacks and arrays handed in by the script are disposed after use when they
 * implement IDisposable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Microsoft.Rtc.Collaboration.Presence;
using Microsoft.Rtc.Signaling;

using ServiceStack.Text;
using NLog;

using Ivr.ProgressEvent;
using Ivr.ServiceModel.Types;
using Ivr.IvrTree;
using Ivr.Common.IvrConfig;
using static Ivr.Common.Extensions.NlogExtensions;
using System.Runtime.Remoting.Messaging;

namespace Ivr.Scripting
{
	internal class IvrNodeWrap
	{
        private static Logger log = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Placeholder used both as the Id of every generated node and as its NextId, so generated
        /// nodes never point at a real node in the tree.
        /// </summary>
        const string s_unusedScriptId = "unused-script-id";
        const string s_scriptDescription = "Script Node";

		IvrScript _ivrScriptNode = null;
        /// <summary>
        /// Exposes the wrapped IvrScript typed as its IvrNode base; session variable and call
        /// session access below goes through it.
        /// </summary>
        public IvrNode Node { get { return _ivrScriptNode; } }

        public IvrNodeWrap(IvrScript ivrScript)
        {
            _ivrScriptNode = ivrScript;
        }

        /// <summary>
        /// Prefixed with @ because params is a C# keyword; it returns the script parameters held by
        /// the wrapped node unchanged.
        /// </summary>
        public dynamic @params { get { return _ivrScriptNode.JsScriptParams;  } }

        public void SetScriptAsync()
		{
			_ivrScriptNode.SetScriptAsync();
		}

		/// <summary>
		/// Shorthand for a true result; the optional JSON string is passed through to the node as
		/// session variables.
		/// </summary>
		public void SetScriptSuccess(string jsonSessionVars = null)
		{
			SetScriptResult(true, jsonSessionVars);
		}

		public void SetScriptResult(bool result, string jsonSessionVars = null)
		{
			_ivrScriptNode.SetScriptResult(result, jsonSessionVars);
		}

        public void SetScriptError(string errorText)
        {
            // Wraps the script's text in an InvalidOperationException, e.g. "timeout" becomes the
            // message "Script error: 'timeout'".
            _ivrScriptNode.SetScriptError(new InvalidOperationException(string.Format("Script error: '{0}'", errorText)));
        }
            
        /// <summary>
        /// Every builder starts here, so each gets its own empty Config dictionary and can Add keys
        /// without duplicate-key clashes. A null or empty name throws ArgumentException.
        /// </summary>
        static IvrNodeConfig CreateEmptyIvrNodeConfigWithAction(IvrActions action, string name)
        {
            if (String.IsNullOrEmpty(name)) { throw new ArgumentException("Null/empty IvrNodeConfig argument"); }

            return new IvrNodeConfig
            {
                Name = name,
                Description = s_scriptDescription,
                Id = s_unusedScriptId,
                Action = action,
                Config = new Dictionary<string, ConfigValueObject>()
            };
        }

        /// <summary>
        /// Builds a one-element prompt list holding a direct text prompt made from the given text;
        /// the menu builders use it for MainPrompt.
        /// </summary>
        static Ivr.Common.IvrConfig.ConfigValueObject CreateScriptPromptConfig(string promptText)
        {
            return Ivr.Common.IvrConfig.ConfigValueObjectHelper.Create(new List<string>(1) {
                IvrHelper.CreateDirectTextPrompt(promptText) 
            });
        }

        public IvrNodeConfig CreateNodeFromJson(string jsonConfig)
        {
            if (String.IsNullOrEmpty(jsonConfig)) { throw new ArgumentException("Null/empty jsonStr"); }

            try
            {
                // Any exception, including the ArgumentException for a null parse result, is
                // logged with the offending JSON and rethrown to the caller.
                IvrNodeConfig nodeConfig = jsonConfig.FromJson<IvrNodeConfig>();
                if (nodeConfig == null) { throw new ArgumentException("Failed to parse JSON"); }

                return nodeConfig;
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Cannot parse JSON '{0}", jsonConfig);
                throw ex;
            }
        }

        public IvrNodeConfig CreatePlayPromptTextNode(string promptText)
        {
            var nodeConfig = CreateEmptyIvrNodeConfigWithAction(IvrActions.PlayPrompt, "Script prompt");

            // PlayPrompt nodes still get a NextId, set to the placeholder, like the other prompt
            // and menu builders.
            nodeConfig.Config.Add("NextId", ConfigValueObjectHelper.Create(s_unusedScriptId));

            var promptList = new List<string>(1);
            promptList.Add(IvrHelper.CreateDirectTextPrompt(promptText));

            nodeConfig.Config.Add("MainPrompt", ConfigValueObjectHelper.Create(promptList));

            return nodeConfig;
        }

        /// <summary>
        /// Unlike CreatePlayPromptTextNode, the string is put into the prompt list as given,
        /// without going through IvrHelper.CreateDirectTextPrompt.
        /// </summary>
        public IvrNodeConfig CreatePlayPromptNode(string dbPrompt)
        {
            var nodeConfig = CreateEmptyIvrNodeConfigWithAction(IvrActions.PlayPrompt, "Script prompt");

            nodeConfig.Config.Add("NextId", ConfigValueObjectHelper.Create(s_unusedScriptId));

            var promptList = new List<string>(1);
            promptList.Add(dbPrompt);

            nodeConfig.Config.Add("MainPrompt", ConfigValueObjectHelper.Create(promptList));

            return nodeConfig;
        }

        public IvrNodeConfig CreateMenuNumberInputNode(string promptText, int minNumberLength, int maxNumberLength)
        {
            var nodeConfig = CreateEmptyIvrNodeConfigWithAction(IvrActions.Menu, "Script menu number input node");

            Dictionary<string, ConfigValueObject> dict = nodeConfig.Config;
            dict.Add("NextId", ConfigValueObjectHelper.Create(s_unusedScriptId));
            dict.Add("MainPrompt", CreateScriptPromptConfig(promptText));
            // Lengths are stored as nullable ints; no check is made here that the minimum does not
            // exceed the maximum.
            dict.Add("NumberInputMinLength", ConfigValueObjectHelper.Create(new int?(minNumberLength)));
            dict.Add("NumberInputMaxLength", ConfigValueObjectHelper.Create(new int?(maxNumberLength)));

            return nodeConfig;
        }

        /// <summary>
        /// Shape of one entry in the JSON array given to CreateMenuChoiceNode: the inputs that
        /// select the choice and the config values applied when it is chosen. Both must be present
        /// for the loops below.
        /// </summary>
        private class ScriptMenuChoice
        {
            public string[] inputs { get; set; }
            public Dictionary<string, string> values { get; set; }
        }

        public IvrNodeConfig CreateMenuChoiceNode(string promptText, string jsonMenuChoice)
        {
            var nodeConfig = CreateEmptyIvrNodeConfigWithAction(IvrActions.Menu, "Script menu choice node");

            Dictionary<string, ConfigValueObject> dict = nodeConfig.Config;

            // The same placeholder object serves as the menu's own NextId and as the default
            // NextId of any choice that does not set one.
            var nextNodeStr = ConfigValueObjectHelper.Create(s_unusedScriptId);
            dict.Add("NextId", nextNodeStr);

            dict.Add("MainPrompt", CreateScriptPromptConfig(promptText));

            ScriptMenuChoice[] choices = jsonMenuChoice.FromJson<ScriptMenuChoice[]>();

            Dictionary<string, Dictionary<string, ConfigValueObject>> dtmfDict = 
                new Dictionary<string, Dictionary<string, ConfigValueObject>>();
            
            Dictionary<string, Dictionary<string, ConfigValueObject>> speechDict = 
                new Dictionary<string, Dictionary<string, ConfigValueObject>>();

            foreach (var choice in choices)
            {
                // One dictionary per choice, shared by all of that choice's inputs; e.g. inputs
                // ["1","yes"] map both keys to the same instance.
                Dictionary<string, ConfigValueObject> d = new Dictionary<string, ConfigValueObject>();

                foreach (var kvp in choice.values)
                {
                    d.Add(kvp.Key, ConfigValueObjectHelper.Create(kvp.Value));
                }

                // default to unused node id
                if (!d.ContainsKey("NextId")) { d.Add("NextId", nextNodeStr); }

                foreach (var s in choice.inputs)
                {
                    // Inputs found in IvrMenu.DtmfKeysArray go to the DTMF table, all others are
                    // treated as speech phrases. An input repeated across choices makes
                    // Dictionary.Add throw ArgumentException.
                    if (IvrMenu.DtmfKeysArray.Contains(s))
                    {
                        dtmfDict.Add(s, d);
                    }
                    else
                    {
                        speechDict.Add(s, d);
                    }
                }
            }

            // Each table is added only when non-empty, so a menu with no speech inputs has no
            // MenuChoiceSpeech key at all.
            if (dtmfDict.Count > 0)
            {
                dict.Add("MenuChoiceDtmf", ConfigValueObjectHelper.Create(dtmfDict));
            }

            if (speechDict.Count > 0)
            {
                dict.Add("MenuChoiceSpeech", ConfigValueObjectHelper.Create(speechDict));
            }

            return nodeConfig;
        }

        /// <summary>
        /// Blind transfer is the default. No NextId is added, unlike the prompt and menu builders.
        /// </summary>
        public IvrNodeConfig CreateTransferNode(string dest, bool isBlind = true)
        {
            var nodeConfig = CreateEmptyIvrNodeConfigWithAction(IvrActions.Transfer, "Script transfer node");

            Dictionary<string, ConfigValueObject> dict = nodeConfig.Config;

            dict.Add("TransferUri", ConfigValueObjectHelper.Create(dest));
            dict.Add("TransferBlind", ConfigValueObjectHelper.Create(new bool?(isBlind)));

            return nodeConfig;
        }

        /// <summary>
        /// A null or empty name throws; an unknown name returns null instead of throwing.
        /// </summary>
        public string GetSessionVar(string name)
        {
            if (String.IsNullOrEmpty(name)) { throw new ArgumentException("name"); }

            string varVal;
            if (Node.SessionVars.TryGetValue(name, out varVal))
            {
                return varVal;
            }
            else
            {
                return null;
            }
        }

        public void SetSessionVar(string name, string value)
        {
            if (String.IsNullOrEmpty(name)) { throw new ArgumentException("name"); }

            // A null or empty value deletes the variable, so GetSessionVar then returns null for
            // it.
            if (!String.IsNullOrEmpty(value))
            {
                Node.SessionVars[name] = value;
            }
            else
            {
                Node.SessionVars.Remove(name);
            }
        }

        public CallReceivedEventArgs<AudioVideoCall> GetCallArgs()
        {
            return _ivrScriptNode.CallSession.CallArgs;
        }

        /// <summary>
        /// Returns the value of the first signaling header of the incoming call whose name matches
        /// ignoring case, e.g. "x-caller" matches "X-Caller", or null if none matches.
        /// </summary>
        public string GetHeader(string name)
        {
            if (String.IsNullOrEmpty(name)) { throw new ArgumentException("null/empty header name"); }

            var args = _ivrScriptNode.CallSession.CallArgs;
            var header = args.RequestData.SignalingHeaders
                .FirstOrDefault(h => h.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

            return (header != null) ? header.GetValue() : null;
        }

        /// <summary>
        /// Validates and creates a node from the config, binds it to the script node's session
        /// variables and state machine configuration, initializes it, and raises a start progress
        /// event before running it asynchronously. Steps must stay in this order because Initialize
        /// and RunAsync rely on the runtime configuration. Any exception before the run starts is
        /// logged and reported as a script error, and the callback is never called.
        /// </summary>
        public void RunNode(IvrNodeConfig nodeConfig, dynamic completedCallback, 
            dynamic arg = null)
        {
            try
            {
                IvrNode node = IvrCreateAndVerify.CreateAndVerifyNode(nodeConfig, _ivrScriptNode.CallSession);

                node.InitRuntimeConfiguration(
                    _ivrScriptNode.SessionVars,
                    _ivrScriptNode.StateMachineConfiguration);

                node.Initialize();

                _ivrScriptNode.CallSession.OnChanged(new ProgressEventArgs(
                    ProgressEventType.IvrStartScriptNode,
                    ProgressDataType.NodeName, node.Name,
                    ProgressDataType.NodeType, node.NodeType,
                    ProgressDataType.NodeId, node.Id));

                // The continuation always cleans the node up first. If the run faulted, the error
                // goes to the script node and neither the end event nor the callback follows.
                node.RunAsync().ContinueWith(t => 
                    {
                        node.Cleanup();

                        if (t.Exception != null)
                        {
                            log.WarnException(t.Exception, "Error running script prompt");
                            _ivrScriptNode.SetScriptError(t.Exception);
                            return;
                        }

                        _ivrScriptNode.CallSession.OnChanged(new ProgressEventArgs(
                            ProgressEventType.IvrEndScriptNode,
                            ProgressDataType.NodeName, node.Name,
                            ProgressDataType.NodeType, node.NodeType,
                            ProgressDataType.NodeId, node.Id));

                        try
                        {
                            // The callback receives the node's result plus the caller-supplied
                            // arg. A throw from it is recorded in the application's script error
                            // logger and becomes the script error.
                            dynamic resultCb = completedCallback;
                            resultCb(t.Result, arg);
                        }
                        catch (Exception ex)
                        {
                            Node.CallSession.IvrEndpoint.IvrApplication.ScriptErrorLogger.AddError(ex, Node.Name, Node.Id, Node.CallSession.Id);

                            log.WarnException(ex, "Error calling script completed callback");
                            _ivrScriptNode.SetScriptError(ex);                            
                            return;
                        }
                        finally
                        {
                            // Runs whether or not the callback threw, releasing the dynamic
                            // callback object once it has been invoked.
                            var d = completedCallback as IDisposable;
                            if (d != null) { d.Dispose(); }
                        }
                    }
                );
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error validating/initializing or start running script prompt");
                _ivrScriptNode.SetScriptError(ex);
            }
        }

        public HostHttpWebRequest CreateWebRequest(string uri)
        {
            return new HostHttpWebRequest(_ivrScriptNode, uri);
        }

        public HostHttpWebRequest CreateWebRequest(string uri, int connectTimeout, 
            int responseTimeout, bool returnErr)
        {
            return new HostHttpWebRequest(_ivrScriptNode,
                uri, connectTimeout, responseTimeout, returnErr);
        }

        /// <summary>
        /// Copies a script array by reading its length and indexing each element, converting each
        /// value to T on assignment. A length of 3 yields a three-element CLR array.
        /// </summary>
        static T[] ToClrArray<T>(dynamic jsArray)
        {
            int len = jsArray.length;

            var ret = new T[len];
            for (int i = 0; i < len; i++)
            {
                ret[i] = jsArray[i];
            }

            return ret;
        }

        /// <summary>
        /// Returns true only when the object was non-null and implemented IDisposable, in which
        /// case it has been disposed.
        /// </summary>
        static bool TryDisposeDynamic(dynamic obj)
        {
            if (obj == null) { return false; }

            var disp = obj as IDisposable;
            if (disp != null)
            {
                disp.Dispose();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Queries the presence state of each target URI on the call's endpoint and calls resultCb
        /// with one availability string per returned notification. The string is null where no
        /// aggregated state came back. Both dynamic arguments are disposed once the query ends, or
        /// straight away if starting it fails.
        /// </summary>
        public void QueryPresence(dynamic targets, dynamic resultCb)
        {
            try
            {
                string[] targetsArray = ToClrArray<string>(targets);

                LocalEndpoint ep = _ivrScriptNode.CallSession.CallArgs.Call
                    .Conversation.Endpoint;

                // Only the "state" category is requested, which is what carries the aggregated
                // availability read below.
                string[] actions = { "state" };
                ep.PresenceServices.BeginPresenceQuery(targetsArray, actions, null,
                    ar =>
                    {
                        try
                        {
                            IEnumerable<RemotePresentityNotification> resp = 
                                ep.PresenceServices.EndPresenceQuery(ar);

                            List<string> availabilityStates = new List<string>();
                            foreach (var notif in resp)
                            {
                                if (notif.AggregatedPresenceState == null)
                                {
                                    log.Warn("Failed to query presence of '{0}'", notif.PresentityUri);
                                    // A null entry is still added so the result array keeps one
                                    // slot for every notification in the response.
                                    availabilityStates.Add(null);
                                    continue;
                                }

                                PresenceAvailability pa = notif.AggregatedPresenceState.Availability;

                                availabilityStates.Add(pa.ToString());
                                log.Info("Successfully queried availability '{0}' of '{1}'", 
                                    pa, notif.PresentityUri);
                            }

                            // Errors from ending the query or from the script callback are
                            // reported to the script node as script errors rather than rethrown.
                            resultCb(availabilityStates.ToArray());                            
                        }
                        catch (Exception ex)
                        {
                            log.WarnException(ex, "EndPresenceQuery error");
                            _ivrScriptNode.SetScriptError(ex);
                        }
                        finally
                        {
                            TryDisposeDynamic(targets);
                            TryDisposeDynamic(resultCb);
                        }
                    }, 
                    null);                
            }
            catch (Exception ex)
            {
                log.WarnException(ex, "Error executing script");
                _ivrScriptNode.SetScriptError(ex);

                // Failures before or while starting the query dispose the arguments here, because
                // the completion callback that would otherwise do it never runs.
                TryDisposeDynamic(targets);
                TryDisposeDynamic(resultCb);
            }
        }
	}
}
