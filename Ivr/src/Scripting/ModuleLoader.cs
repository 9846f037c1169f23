/*
 * Lets scripts running in a V8 engine load more script files and get a callback when loading ends.
 * The constructor exposes the loader as a host object and defines a moduleLoader(obj) script
 * function that forwards to Load. Load starts LoadAsync without blocking the script. LoadAsync
 * reads the 'load' names and the 'complete' callback, runs each file not yet loaded in the same
 * engine under a one-slot semaphore, then calls the callback. Failures are not thrown back into
 * the script; Load logs them and marks the script as failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Ivr.Scripting;


namespace Ivr.Scripting
{
    using Microsoft.ClearScript.V8;

    class ModuleLoader
    {
        V8ScriptEngine _engine = null;
        List<string> _loadedModules = null;
        /// <summary>
        /// One slot, so loads are serialized and the loaded-list check and update cannot
        /// interleave.
        /// </summary>
        readonly SemaphoreSlim _loadLock = new SemaphoreSlim(1, 1);
        Ivr.IvrTree.IvrScript _ivrScript = null;

        public ModuleLoader(Ivr.IvrTree.IvrScript ivrScript, V8ScriptEngine engine)
        {
            _ivrScript = ivrScript;
            _engine = engine;
            _loadedModules = new List<string>();
            _engine.AddHostObject("__moduleLoader", this);  // pass this into loaded scripts

            _engine.Execute(@"
function moduleLoader(obj) 
{ 
    __moduleLoader.Load(obj); 
}");
        }


        // note - throwing an exception inside a callback function must be avoided (module loading is async)
        async Task LoadAsync(dynamic loadInfo)
        {
            // Arguments are checked before the lock is taken; a bad object faults the task here
            // and Load reports it.
            IEnumerable<string> moduleNames = GetModuleNames(loadInfo);
            dynamic callback = GetCallback(loadInfo);

            await _loadLock.WaitAsync();
            try
            {
                foreach (string module in moduleNames)
                {
                    if (!_loadedModules.Contains(module))
                    {
                        // Relative names resolve under a Scripts folder relative to the current
                        // directory; for example 'lib.js' becomes Scripts joined with lib.js.
                        string modulePath = (Path.IsPathRooted(module)) ? module : Path.Combine("Scripts", module);
                        using (StreamReader moduleFile = File.OpenText(modulePath))
                        {
                            string moduleSrc = await moduleFile.ReadToEndAsync();
                            _engine.Execute(moduleSrc);
                        }
                        // Recorded only after Execute succeeds, so a file that throws is tried
                        // again on a later load.
                        _loadedModules.Add(module);
                    }
                }
            }
            finally
            {
                _loadLock.Release();
            }

            // Runs after the semaphore is released, so a callback that starts another load does
            // not wait behind this one; it is skipped when any module fails.
            callback();
        }

        // entry point for module loader we need to allow 'async void' call signature so that Load actually runs - but do not expect an exception
        public async void Load(dynamic loadInfo)
        {
            try
            {
                await LoadAsync(loadInfo);
            }
            catch (Exception ex)
            {
                // The error is logged under the script's name, id and session before the script is
                // put into its error state.
                _ivrScript.CallSession.IvrEndpoint.IvrApplication.ScriptErrorLogger.AddError(ex, _ivrScript.Name, _ivrScript.Id, _ivrScript.CallSession.Id);
                _ivrScript.SetScriptError(ex);
            }
        }


        IEnumerable<string> GetModuleNames(dynamic loadInfo)
        {
            IEnumerable<string> moduleNames;
            try
            {
                // Accepts a single string or any array-like value with length and indexer; for
                // example ['a.js','b.js'] yields two names, and an empty array yields none, so
                // only the callback runs.
                var names = loadInfo.load;
                string name = names as string;
                if (name != null)
                {
                    moduleNames = new[] { name };
                }
                else
                {
                    List<string> list = new List<string>();
                    int count = names.length;
                    for (int i = 0; i < count; i++)
                    {
                        string item = names[i] as string;
                        if (string.IsNullOrEmpty(item))
                        {
                            throw new ArgumentException("Invalid LoadAsync() module name");
                        }
                        list.Add(item);
                    }
                    moduleNames = list;
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including a missing property or a blank entry, is rewrapped
                // with this message and the original as inner exception.
                throw new ArgumentException("Object passed to LoadAsync(obj) must contain a 'load' property containing a single string or string array of module names", ex);
            }
            return moduleNames;
        }

        dynamic GetCallback(dynamic loadInfo)
        {
            dynamic callback = loadInfo.complete;
            // A missing 'complete' property reads as Undefined rather than throwing, so it is
            // tested explicitly.
            if (callback is Microsoft.ClearScript.Undefined)
            {
                throw new ArgumentException("Object passed to LoadAsync(obj) must contain a 'complete' property containing function to call on load completion");
            }
            return callback;
        }
    }
}
