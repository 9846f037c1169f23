/*
 * Keeps a short in-memory log of script errors for an Application. Each ScriptErrorLogEntry turns
 * an exception chain into text when it is built. ScriptErrorLogger stores entries in a
 * CircularQueue created with capacity argument 5 and returns them through ToReverseArray.
 */
using System;
using System.Linq;
using System.Text;

using Ivr.Scripting;


namespace Ivr.Scripting
{
    class ScriptErrorLogEntry
    {
        DateTime _time;
        string _nodeName;
        string _nodeId;
        string _sessionId;
        string _errorText;
        string _errorDetails;
        public DateTime Time { get { return _time; } }
        public string      NodeName { get { return _nodeName; } }
        public string      NodeId { get { return _nodeId; } }
        public string      SessionId { get { return _sessionId; } }
        public string      ErrorText { get { return _errorText; } }
        public string      ErrorDetails { get { return _errorDetails; } }

        public ScriptErrorLogEntry(Exception ex, string nodeName, string nodeId, string sessionId)
        {
            // Local time when the entry is created, not when the error was raised.
            _time = DateTime.Now;
            _nodeName = nodeName;
            _nodeId = nodeId;
            _sessionId = sessionId;
            StringBuilder sb = new StringBuilder(256);
            Exception curex = ex;
            // Messages of the exception and all its inner exceptions are joined by newlines; for
            // example an outer 'A' wrapping 'B' gives 'A', newline, 'B'.
            while (curex != null)
            {
                sb.Append(curex.Message);
                var seex = curex as Microsoft.ClearScript.ScriptEngineException;
                if (seex != null)
                {
                    // Overwritten at each ScriptEngineException in the chain, so the innermost
                    // one's details are kept; stays null if there is none.
                    _errorDetails = seex.ErrorDetails;
                }
                curex = curex.InnerException;
                if (curex != null)
                {
                    sb.AppendLine();
                }
            }
            _errorText = sb.ToString();
        }
    }

    class ScriptErrorLogger
    {
        Application _application;
        public Application Application { get { return _application; } }

        Util.CircularQueue<ScriptErrorLogEntry> _scriptErrors = null;

        public ScriptErrorLogger(Application app)
        {
            _application = app;
            _scriptErrors = new Util.CircularQueue<ScriptErrorLogEntry>(5);
        }

        public void AddError(Exception ex, string nodeName, string nodeId, string sessionId)
        {
            _scriptErrors.Add(new ScriptErrorLogEntry(ex, nodeName, nodeId, sessionId));
        }

        public ScriptErrorLogEntry[] GetAllEntries()
        {
            return _scriptErrors.ToReverseArray();
        }
    } // class ScriptErrorLogger
}
