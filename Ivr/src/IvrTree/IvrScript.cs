/*
 * Runs a JavaScript file from the Scripts folder in a V8 engine as one node of the call-routing
 * tree. Validate resolves and checks the script path and the JSON parameters. Initialize builds
 * the engine, with a debugger port if one is configured, and exposes log, host functions and an
 * "ivr" wrapper. RunAsync then drives an iterator that reads the file, executes it and waits on a
 * TaskCompletionSource. The script settles that source through SetScriptResult or SetScriptError,
 * after first calling SetScriptAsync if it finishes later, and call termination faults the same
 * source. Cleanup disposes disposable script globals and the engine, and unsubscribes from call
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Ivr.Helpers;
using NLog;
using Microsoft.ClearScript;
using Microsoft.ClearScript.V8;
using Microsoft.Rtc.Collaboration;
using Microsoft.Rtc.Collaboration.AudioVideo;
using Ivr.Common;
using Ivr.Common.Extensions;
using Ivr.Common.IvrConfig;
using Ivr.Platform;
using Ivr.ProgressEvent;
using Ivr.Scripting;
using Ivr.ServiceModel.Types;
using Ivr.Util;
using ServiceStack.Text;

namespace Ivr.IvrTree
{
    /// <summary>
    /// Represents a call routing node with JS script logic
    /// </summary>
    internal class IvrScript : IvrNode
    {
        static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Delay before the script runs when a debugger port is set, giving a debugger time to
        /// attach.
        /// </summary>
        private const int s_debuggerWaitSeconds = 10;
        static string[] s_mandatoryArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.Script].MandatoryConfig;
        static string[] s_optionalArgs = IvrConfigMetadata.ActionMetadata[Common.IvrConfig.IvrActions.Script].OptionalConfig;

        /// <summary>
        /// Set by Validate; GetScriptTasks reads the file from here.
        /// </summary>
        string _scriptFullPath;
        V8ScriptEngine _engine;
        /// <summary>
        /// Replaced on each RunAsync call and shared by every completion path; only the first
        /// TrySet call takes effect.
        /// </summary>
        TaskCompletionSource<IvrNodeResult> _tcs;
        /// <summary>
        /// Lets Execute return without a result; the script then settles the node later through the
        /// ivr wrapper.
        /// </summary>
        bool _isScriptAsync;
        ModuleLoader _moduleLoader;
        /// <summary>
        /// Nonzero only when a debugger port is configured; GetScriptTasks uses it to decide on the
        /// debugger wait.
        /// </summary>
        int _debugPort;
        /// <summary>
        /// Raw ScriptParameters text captured by Validate; ExportHostInfo only exports parameters
        /// if Validate ran first.
        /// </summary>
        string _scriptParamsStr;
        /// <summary>
        /// Stays null when no parameters are configured.
        /// </summary>
        object _jsScriptParams;

        public IvrScript(AvCallReceiveSession callSession, IvrNodeConfig nodeConfig)
            : base(callSession, nodeConfig)
        {
        }

        public override Common.IvrConfig.IvrActions NodeType
        {
            get { return Common.IvrConfig.IvrActions.Script; }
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
        /// Parameters defined in config
        /// </summary>
        public object JsScriptParams
        {
            get { return _jsScriptParams; }
        }


        /// <summary>
        /// Resolves ScriptFile under a "Scripts" folder in the current directory and throws
        /// ArgumentException for rooted paths or for anything that resolves outside that folder,
        /// such as "../x.js".
        /// </summary>
        private string GetScriptFullPath()
        {
            string confScriptName = ConfigValueHelper.GetSafeString("ScriptFile", NodeConfig.Config);

            // Don't allow root path
            if (Path.IsPathRooted(confScriptName))
            {
                throw new ArgumentException(string.Format("Rooted script path '{0}' not allowed", confScriptName));
            }

            string fullScriptPath = Path.GetFullPath(Path.Combine("Scripts", confScriptName));
            string allowedParentFolder = Path.GetFullPath("Scripts");
            // The trailing separator forces a folder-boundary match: "../ScriptsOld/a.js" resolves
            // to ".../ScriptsOld/a.js", which shares the text prefix ".../Scripts" but fails this
            // check.
            if (!fullScriptPath.StartsWith(allowedParentFolder + Path.DirectorySeparatorChar))
            {
                throw new ArgumentException(string.Format("Invalid script path '{0}'", confScriptName));
            }
            
            return fullScriptPath;
        }


        /// <summary>
        /// Fails at configuration time instead of at call time when the script path or the
        /// parameters are bad.
        /// </summary>
        public override void Validate()
        {
            base.Validate();

            _scriptFullPath = GetScriptFullPath();

            // Validate script parameters
            _scriptParamsStr = ConfigValueHelper.GetSafeString("ScriptParameters", NodeConfig.Config);
            if (!string.IsNullOrEmpty(_scriptParamsStr))
            {
                try
                {
                    // Parsed only to prove the text is valid JSON; the result is discarded, and
                    // ExportHostInfo parses it again inside the engine.
                    _scriptParamsStr.FromJson<object>();
                }
                catch (Exception ex)
                {
                    throw new ArgumentException(string.Format("Cannot parse JSON string '{0}'", _scriptParamsStr), ex);
                }
            }
        }


        public override void Initialize()
        {
            ThrowIfNotEstablished();

            int? debugPort = ConfigValueHelper.GetSafeInt("ScriptDebuggerPort", _runtimeConfig);
            // A missing port or a port of 0 both mean no debugging.
            if (debugPort.HasValue && debugPort.Value != 0)
            {
                _debugPort = debugPort.Value;
                _engine = new V8ScriptEngine(NodeConfig.Name, V8ScriptEngineFlags.DisableGlobalMembers | V8ScriptEngineFlags.EnableDebugging, debugPort.Value);
            }
            else
            {
                _debugPort = 0;
                _engine = new V8ScriptEngine(V8ScriptEngineFlags.None);
            }
            WeakReferenceTracker.Add(_engine, "V8ScriptEngine", CallSession.Id);

            _engine.AccessContext = typeof(Program);
            ExportHostInfo();
            _moduleLoader = new ModuleLoader(this, _engine);
        }

        /// <summary>
        /// Coroutine driven by TaskFactoryExtensions.Iterate, which resumes it as each yielded task
        /// completes; an exception thrown here faults the iteration, and RunAsync forwards that to
        /// _tcs.
        /// </summary>
        private IEnumerable<Task> GetScriptTasks(TaskCompletionSource<IvrNodeResult> tcs)
        {
            AudioVideoCall inOrOutCall = GetInOrOutCall();
            // Subscribing before the state check means a termination cannot slip in between the
            // two without one of them noticing.
            inOrOutCall.StateChanged += CallStateChanged;

            if (inOrOutCall.State == CallState.Terminated)
            {
                inOrOutCall.StateChanged -= CallStateChanged;
                throw new InvalidOperationException("Call is terminated at script start");
            }

            // Read script
            string code;
            using (StreamReader sr = File.OpenText(_scriptFullPath))
            {
                var fileTask = sr.ReadToEndAsync();
                yield return fileTask;
                code = fileTask.Result;
            }

            if (_debugPort != 0)
            {
                log.Debug("Waiting {0} seconds for debugger on port {1}. TIP - Add a 'debugger;' statement to your script", s_debuggerWaitSeconds, _debugPort);
                yield return AsyncSleeper.SleepAsync(TimeSpan.FromSeconds(s_debuggerWaitSeconds));
            }

            // Initial report
            CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.IvrStartScript, ProgressDataType.ScriptName, _scriptFullPath));

            try
            {
                // Execute is synchronous, so ivr wrapper calls made by top-level script code may
                // already have settled _tcs when it returns.
                _engine.Execute(_scriptFullPath, code);

                // Wait for script to call ivr.scriptSuccess or ivr.scriptError
                if (!_tcs.Task.IsCompleted && !_tcs.Task.IsFaulted && !_isScriptAsync)
                {
                    throw new InvalidOperationException(
                        "Script execution completed successfully but did not set result or set script as async.\n" +
                        "Script must call 'ivr.SetScriptSuccess([ivrNodeResult])' or throw an exception on error\n" +
                        "If script is asynchronous it must call 'ivrScript.SetScriptAsync()' synchronously before setting result");
                }
            }
            catch (Exception ex)
            {
                // Script failure
                CallSession.IvrEndpoint.IvrApplication.ScriptErrorLogger.AddError(ex, Name, Id, CallSession.Id);

                ScriptEngineException scriptException = ex as ScriptEngineException;
                if (scriptException != null && scriptException.ErrorDetails != null)
                {
                    log.WarnException(scriptException, "Script exception. Details: '{0}'", scriptException.ErrorDetails);
                }
                else
                {
                    log.WarnException(ex, "Script exception");
                }
                // TrySetException keeps an earlier result or error set by the script.
                _tcs.TrySetException(ex);
            }

            // tcs is the same object as _tcs, so the iteration only ends once the node is settled,
            // including by asynchronous script code or call termination.
            yield return tcs.Task;
        }

        /// <summary>
        /// Creates a fresh completion source, starts the coroutine, and returns the source's task;
        /// the continuation covers failures thrown from the coroutine itself, such as a call that
        /// is already terminated or a failed file read.
        /// </summary>
        public override Task<IvrNodeResult> RunAsync()
        {
            _tcs = new TaskCompletionSource<IvrNodeResult>();
            TaskFactoryExtensions.Iterate(Task.Factory, GetScriptTasks(_tcs)).ContinueWith(t => {
                _tcs.TrySetException(t.Exception);
            }, TaskContinuationOptions.OnlyOnFaulted);
            return _tcs.Task;
        }

        /// <summary>
        /// Faults the node if the call ends mid-script; if the node is already settled,
        /// TrySetException does nothing.
        /// </summary>
        void CallStateChanged(object sender, CallStateChangedEventArgs e)
        {
            if (e.State == CallState.Terminated)
            {
                (sender as Call).StateChanged -= CallStateChanged;
                _tcs.TrySetException(new InvalidOperationException("Unexpected call termination during script execution"));
            }
        }

        /// <summary>
        /// Runs from Initialize, so the globals exist before the script executes.
        /// </summary>
        void ExportHostInfo()
        {
            // Add NLog object to the script - the object has methods Trace, Debug, Info and bool properties TraceEnabled etc
            _engine.AddHostObject("log", log);

            // Add host functions - giving access to "File(...)" expressions etc.
            _engine.AddHostObject("xhostFuncs", new ExtendedHostFunctions());

            // Add runtime context wrapper
            _engine.AddHostObject("ivr", new IvrNodeWrap(this));

            if (!string.IsNullOrEmpty(_scriptParamsStr))
            {
                // ToJson turns the configured text into a JS string literal, so the engine runs
                // JSON.parse on the original text and gets a native JS object; for example,
                // {"a":1} becomes JSON.parse("{\"a\":1}").
                string script = string.Format("JSON.parse({0})", _scriptParamsStr.ToJson());
                _jsScriptParams = _engine.Evaluate(script);
            }
        }

        // Called by ivr object
        public void SetScriptAsync()
        {
            // Must happen during the synchronous Execute call, or the check after Execute fails
            // the node.
            _isScriptAsync = true;
        }

        // Called by ivr object
        public void SetScriptResult(bool scriptResult, string jsonSessionVars)
        {
            string nextId;

            Dictionary<string, string> sessionVarDictionary = null;

            try
            {
                if (scriptResult)
                {
                    nextId = GetDefaultNextId();
                }
                else
                {
                    nextId = ConfigValueHelper.GetSafeString("ScriptFalseNextId", RuntimeConfig);
                    if (string.IsNullOrEmpty(nextId))
                    {
                        throw new InvalidOperationException(string.Format("Script returned false but '{0}' not defined", "ScriptFalseNextId"));
                    }
                }

                if (!string.IsNullOrEmpty(jsonSessionVars))
                {
                    try
                    {
                        // If decoding fails, no session vars are copied before the rethrow.
                        sessionVarDictionary = jsonSessionVars.FromJson<Dictionary<string, string>>();

                        // Copy into SessionVars
                        foreach (var sessionPair in sessionVarDictionary)
                        {
                            SessionVars[sessionPair.Key] = sessionPair.Value;
                        }
                    }
                    catch(Exception ex)
                    {
                        log.WarnException(ex, "Failed to decode JSON session vars from '{0}'", jsonSessionVars);
                        throw;
                    }
                }

                // Completion report
                var eventData = new EventData();
                eventData.Add(ProgressDataType.ScriptResult, scriptResult);
                if (sessionVarDictionary != null)
                {
                    // Serialized in ServiceStack's JSV format for the progress event.
                    string sessionVarsStr = sessionVarDictionary.ToJsv();
                    eventData.Add(ProgressDataType.ScriptSessionVars, sessionVarsStr);
                }
                CallSession.OnChanged(new ProgressEventArgs(ProgressEventType.IvrEndScript, eventData));

                // Script OK
                _tcs.TrySetResult(new IvrNodeResult(SessionVars, nextId));
            }
            catch (Exception ex)
            {
                _tcs.TrySetException(ex);
            }
        }

        // Called by ivr object
        public void SetScriptError(Exception ex)
        {
            // Throws back into the script if RunAsync never created a completion source.
            if (_tcs == null)
            {
                throw new InvalidOperationException("Script completed with Null tcs?");
            }
            log.WarnException(ex, "Script completed with error");
            _tcs.TrySetException(ex);
        }

        /// <summary>
        /// Disposes host objects left in script globals first, then the engine, which holds the
        /// whole script world until it is disposed.
        /// </summary>
        public override void Cleanup()
        {
            if (_engine != null)
            {
                // Cleanup any remaining AV flows
                dynamic globalScript = _engine.Script;
                foreach (var memberName in globalScript.GetDynamicMemberNames())
                {
                    // When we found an object that implements IDisposable - use that. Details - https://github.com/Microsoft/ClearScript/wiki/Native-Object-Management
                    IDisposable disposable = globalScript[memberName] as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }

                // Note: V8ScriptEngine holds reference to entire global script world. Every host object (and then entire tree)
                // are Released only after engine is disposed
                _engine.Dispose();
            }

            // Unsubscribe
            var call = GetInOrOutCall();
            // The null check allows Cleanup after a failed setup when no call is present.
            if (call != null)
            {
                call.StateChanged -= CallStateChanged;
            }
        }
    }
}
