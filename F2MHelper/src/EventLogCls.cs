/*
 * Writes messages to a named Windows event log through one shared instance, creating the event
 * source on first use. Each message text is written at most once per instance: WriteToEventLog
 * skips a text already recorded in _messages and records it only after WriteEntry succeeds, so a
 * failed write can be retried. Empty texts are treated as already written and never reach the log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace F2MHelper
{
    public class EventLogCls
    {
        protected static EventLogCls _instance = null;
        protected List<string> _messages;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Lazily creates the single instance under a lock on the type, so concurrent first calls
        /// get the same object.
        /// </summary>
        public static EventLogCls Instance()
        {
            lock (typeof(EventLogCls))
            {
                if (null == _instance)
                    _instance = new EventLogCls();
                return _instance;
            }
        }

        protected EventLogCls()
        {
            _messages = new List<string>();
        }

        protected bool IsExist(string message)
        {
            if (string.IsNullOrEmpty(message))
            {
                logger.Trace("Try to write to log event viewer empty string. Ignore.");
                return true;
            }
            bool exist = _messages.Contains(message);
            if(exist)
                logger.Debug("event Viewer Message: '{0}' added early. Ignore.",message);
            return exist;
        }
        
        /// <summary>
        /// Registers a source with the same name as the log and writes a confirmation entry to it.
        /// Any failure, such as a source that already exists, is swallowed and returns false.
        /// </summary>
        public bool CreateLog(string strLogName)
        {
            bool bSucceeded = false;
        
            try
            {
                EventLog.CreateEventSource(strLogName, strLogName);
                
                //Create an instance of EventLog
                EventLog oEventLog = new EventLog();
                                                                                       
                // Write an informational entry to the event log. 
                oEventLog.Source = strLogName;
                oEventLog.Log = strLogName;
                oEventLog.Source = strLogName;
                oEventLog.WriteEntry(Utils.FormatString("The {0} was successfully "+
                    " initialize component.", strLogName), EventLogEntryType.Information);
                bSucceeded = true;

            }
            catch
            {
                bSucceeded = false;
            }
            return bSucceeded;
        }

        //Write new message to application event log depended log file name
        public void WriteToEventLog(string strLogName, string strSource, EventLogEntryType errtype)
        {
            if (IsExist(strSource))
                return;

            EventLog log = new EventLog();
            try
            {
                // CreateLog's result is ignored; if the source is still missing, WriteEntry throws
                // and the catch below handles it.
                if (!EventLog.SourceExists(strLogName))
                    CreateLog(strLogName);

                // Write an informational entry to the event log. 
                log.Source = strLogName;
                log.WriteEntry(Convert.ToString(strSource), errtype);
                _messages.Add(strSource);
            }
            catch (Exception ex)
            {
                // Reports the failure as an error entry under the same source, then in the NLog
                // log.
                log.Source = strLogName;
                log.WriteEntry(Convert.ToString("ERROR: ") + Convert.ToString(ex.Message), EventLogEntryType.Error);
                logger.Error("Failed to write new string: '{0}' to system event log by name: '{1}'. Error: '{2}'.", strSource, strLogName, ex.Message);
            }
            finally
            {
                try
                {
                    log.Dispose();
                    log = null;
                }
                catch (Exception e)
                {
                    logger.Error("Finally failed (WriteToEventLog) to dispose event logs. Error: {0}", e.Message);
                }
            }
        }
    }
}
