/*
 * Raises and clears IVR alarms and events from a JSON configuration, reports each one to a
 * monitoring service by HTTP POST, and keeps a shared list of active alarms. Init must run first:
 * it loads Config/OvocConfig.json, checks that every IvrAlarmType has an entry, and posts a
 * restart notice. Each Handle method looks up its alarm's entry, returns early when the alarm is
 * switched off, and passes a value to HandleAlarm, which picks a severity from the configured
 * thresholds. Alarms are reported only when their severity changes, while events are reported
 * every time. Each report is posted on a background task, and the active list is updated under a
 * lock.
 */
using Ivr.Common.Config;
using Ivr.ServiceInterface;
using Ivr.ServiceModel.Operations;
using Newtonsoft.Json;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace Ivr.Platform
{
    internal class AlarmsManager
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Static and handed to OvocService.ActiveAlarms in the constructor, so the service holds
        /// the same list object that UpdateActiveAlarmsList changes under a lock. Each new instance
        /// replaces it with an empty list.
        /// </summary>
        private static List<ActiveAlarm> _activeAlarms;
        /// <summary>
        /// Set by ReadAdminMonitorConfig or LoadAdminMonitorConfig and read by every Handle method
        /// and by SendRestRequest, so it must be loaded before any of them runs.
        /// </summary>
        private OvocConfig _adminMonitor = null;
        /// <summary>
        /// Resolved against Environment.CurrentDirectory, so the file is found relative to the
        /// process working directory.
        /// </summary>
        private static string _alarmsConfigPath = "Config/OvocConfig.json";
        /// <summary>
        /// Holds the last severity reported for each alarm type, indexed by the enum's integer
        /// value. Non-event alarms use it to avoid reporting an unchanged state again.
        /// </summary>
        ESeverityType[] _alarmStates;

        public AlarmsManager()
        {
           // One slot per IvrAlarmType name. Indexing by (int)type assumes the enum values run
           // from 0 to one less than that count.
           _alarmStates = new ESeverityType[Enum.GetNames(typeof(IvrAlarmType)).Length];

            // Because every slot starts at Cleared, a first Cleared result for a non-event alarm
            // sends nothing.
            for (int i=0; i < _alarmStates.Length; i++)
                _alarmStates[i] = ESeverityType.Cleared;

            _activeAlarms = new List<ActiveAlarm>();

            OvocService.ActiveAlarms = _activeAlarms;
        }

        public void Dispose()
        {
        }

        public void Init()
        {
            log.Info("AlarmsManager: Init starts");

            // The configuration must load before SendRestartEvent, which reads RestartUrl from it.
            // A missing alarm entry also fails Init, because the Handle methods index AdminAlarms
            // directly and would throw KeyNotFoundException.
            if (!ReadAdminMonitorConfig())
            {
                throw new Exception("AlarmsManager: Read admin monitor config failed!");
            }

            // The request runs on a background task, so Init returns without waiting for it or
            // seeing its result.
            SendRestartEvent();

            log.Info("AlarmsManager: Init ends");
        }

        private bool ReadAdminMonitorConfig()
        {
            log.Info("AlarmsManager: ReadAdminMonitorConfig");
            bool bSuccess = true;
            string adminMonitorfullPathFileName = "";

            try
            {
                adminMonitorfullPathFileName = System.IO.Path.Combine(Environment.CurrentDirectory, _alarmsConfigPath);

                using (StreamReader r = new StreamReader(adminMonitorfullPathFileName))
                {
                    string json = r.ReadToEnd();
                    _adminMonitor = JsonConvert.DeserializeObject<OvocConfig>(json);
                }
                log.Info("AlarmsManager: ReadAdminMonitorConfig succeed.");
            }
            catch (Exception ex)
            {
                // Any file or JSON error ends here, and _adminMonitor keeps the value it had
                // before the call.
                log.Error("AlarmsManager: ReadAdminMonitorConfig failed to read admin monitor file {0}, {1}", adminMonitorfullPathFileName, ex.Message);
                return false;
            }

            // Checks every alarm type instead of stopping at the first gap, so all missing entries
            // are logged. The deserialized configuration stays assigned even when this returns
            // false.
            foreach (IvrAlarmType type in Enum.GetValues(typeof(IvrAlarmType)))
            {
                AlarmConfig ac = null;
                if (!_adminMonitor.AdminAlarms.TryGetValue(type, out ac))
                {
                    log.Error("AlarmsManager: ReadAdminMonitorConfig failed to find configuration for alarm {0}", type.ToString());
                    bSuccess = false;
                }
                else
                {
                    log.Info("AlarmsManager: ReadAdminMonitorConfig alarm {0} is {1}.", type.ToString(), ac.IsOn ? "Enabled" : "Disabled");
                }
            }
            return bSuccess;
        }

        public bool LoadAdminMonitorConfig(OvocConfig adminAlarms)
        {
            log.Info("AlarmsManager: LoadAdminMonitorConfig");
            bool bSuccess = true;

            // Validates the whole replacement before adopting it. The first missing type throws,
            // so the current configuration stays in place and the method never reaches a false
            // return.
            foreach (IvrAlarmType type in Enum.GetValues(typeof(IvrAlarmType)))
            {
                AlarmConfig ac = null;
                if (!adminAlarms.AdminAlarms.TryGetValue(type, out ac))
                {
                    log.Error("AlarmsManager: LoadAdminMonitorConfig failed to find configuration for alarm {0}", type.ToString());
                    bSuccess = false;
                    throw new Exception(String.Format("Failed to find configuration for alarm: " + type.ToString()));
                }
            }

            if (bSuccess)
            {
                // Swapped as a single reference, so later Handle calls use the new thresholds and
                // SendRequests flag. Severities already stored in _alarmStates are kept.
                _adminMonitor = adminAlarms;
                log.Info("AlarmsManager: LoadAdminMonitorConfig settings replaced successfuly.");
            }

            return bSuccess;
        }

        public void HandleLicenseExpiration(DateTime expirationDate)
        {
            AlarmConfig ac = _adminMonitor.AdminAlarms[IvrAlarmType.LicenseExpiration];
            if (!ac.IsOn)
            {
                return;
            }

            // TimeSpan.Days truncates toward zero: 2 days 20 hours gives 2, and a date already
            // passed gives zero or a negative count.
            TimeSpan diffDays = (expirationDate - DateTime.Now);
            log.Info("AlarmsManager: HandleLicenseExpiration license will expired in {0} days.", diffDays.Days);

            HandleAlarm(diffDays.Days, ac, IvrAlarmType.LicenseExpiration);
        }

        public void HandleLicenseViolation()
        {
            AlarmConfig ac = _adminMonitor.AdminAlarms[IvrAlarmType.LicenseViolation];
            if (!ac.IsOn)
            {
                return;
            }
            log.Info("AlarmsManager: HandleLicenseViolation license violation.");
            bool value = true;
            // Passed as the string "True", so under Equal or Diff the configured Threshold is
            // compared with that text.
            HandleAlarm(value.ToString(), ac, IvrAlarmType.LicenseViolation);
        }
        public void HandleApplicationEndpointFailure(string source, bool bSuccess)
        {
            AlarmConfig ac = _adminMonitor.AdminAlarms[IvrAlarmType.AppEndPointFailure];
            if (!ac.IsOn)
            {
                return;
            }
            log.Info("AlarmsManager: HandleApplicationEndpointFailure Application endpoint {0}.", bSuccess ? "Active" : "Failed");

            // The bool becomes the text "True" or "False", which is then compared with the
            // Threshold text.
            HandleAlarm(bSuccess.ToString(), ac, IvrAlarmType.AppEndPointFailure);
        }
        public void HandleUserEndpointFailure(bool bSuccess)
        {
            AlarmConfig ac = _adminMonitor.AdminAlarms[IvrAlarmType.UserEndPointFailure];
            if (!ac.IsOn)
            {
                return;
            }
            log.Info("AlarmsManager: HandleApplicationEndpointFailure User endpoint {0}.", bSuccess ? "Active" : "Failed");

            HandleAlarm(bSuccess.ToString(), ac, IvrAlarmType.UserEndPointFailure);
        }

        /// <summary>
        /// Derives a severity from the configured default and thresholds, fills value into {0} of
        /// the text, and sends the result. Example: AlertWhen is Below, value is 5, and the entries
        /// are (Threshold "30", severity X) and (Threshold "7", severity Y), with Y ordered above
        /// X. Since 5 &lt; 30 the result rises to X, and since 5 &lt; 7 it then rises to Y.
        /// </summary>
        private void HandleAlarm(object value, AlarmConfig alarmConfig, IvrAlarmType eAlarmType)
        {
            log.Debug("AlarmsManager: HandleAlarm {0}", eAlarmType.ToString());
            ESeverityType eSeverity = ESeverityType.Cleared;
            string strText = alarmConfig.Text;
            bool breakLoop = false;

            // An unparsable DefaultSeverity is logged, and the starting severity stays Cleared.
            if (alarmConfig.DefaultSeverity != null)
            {
                try
                {
                    eSeverity = (ESeverityType)Enum.Parse(typeof(ESeverityType), alarmConfig.DefaultSeverity);
                }
                catch (ArgumentException)
                {
                    log.Error("AlarmsManager: HandleAlarm {0}, '{1}' is not valid alarm severity", eAlarmType.ToString(), alarmConfig.DefaultSeverity);
                }                
            }

            // Above and Below scan every entry and only ever raise the severity, so entry order
            // does not change their result. The other conditions use only the first entry.
            foreach (AdminThresholdAndSeverity tasObj in alarmConfig.ThresholdAndSeverityList)
            {
                switch (alarmConfig.AlertWhen)
                {
                    case AlarmAlertCond.Above:
                        // (int)value unboxes, so value must be a boxed int here, as
                        // HandleLicenseExpiration passes. A non-numeric Threshold throws
                        // FormatException out of HandleAlarm.
                        int valueInt = Int32.Parse(tasObj.Threshold);
                        if (((int)value > valueInt) && (eSeverity < tasObj.Severity))
                        {
                            eSeverity = tasObj.Severity;
                        }
                        break;
                    case AlarmAlertCond.Below:
                        int valueInt2 = Int32.Parse(tasObj.Threshold);
                        if (((int)value < valueInt2) && (eSeverity < tasObj.Severity))
                        {
                            eSeverity = tasObj.Severity;
                        }
                        break;
                    case AlarmAlertCond.Diff:
                        // Diff applies the entry's severity whenever the value's text differs from
                        // the threshold. Otherwise the default severity stands.
                        if (value.ToString() != tasObj.Threshold)
                        {
                            eSeverity = tasObj.Severity;
                        }
                        breakLoop = true;
                        break;
                    case AlarmAlertCond.Equal:
                        if (value.ToString().Equals(tasObj.Threshold))
                        {
                            eSeverity = tasObj.Severity;
                        }
                        breakLoop = true;
                        break;
                    case AlarmAlertCond.HasError:
                        // HasError fires on any non-null value and fills that value into the text.
                        if(value != null)
                        {
                            eSeverity = tasObj.Severity;
                            strText = String.Format(alarmConfig.Text, value.ToString());
                        }
                        breakLoop = true;
                        break;
                }

                if(breakLoop)
                    break;
            }

            // Events are sent on every call, whatever was sent before. Other types are sent only
            // when the severity differs from the last one sent, so a return to Cleared is reported
            // once.
            if (alarmConfig.Type == AlarmType.Event)
            {
                string text = String.Format(strText, value.ToString());
                SendAlarm(alarmConfig.MibName, alarmConfig.Type, eSeverity, text, alarmConfig.Source);
                log.Info("AlarmsManager:HandleAlarm send event {0} with severity {1}", eAlarmType.ToString(), eSeverity);
            }
            else if (eSeverity != _alarmStates[(int)eAlarmType])
            {
                // Recorded before sending, so repeated calls with the same result send nothing
                // further.
                _alarmStates[(int)eAlarmType] = eSeverity;
                string text = String.Format(strText, value.ToString());
                SendAlarm(alarmConfig.MibName, alarmConfig.Type, eSeverity, text, alarmConfig.Source);
                log.Info("AlarmsManager:HandleAlarm send alarm {0} with severity {1}", eAlarmType.ToString(), eSeverity);
            }


        }

        /// <summary>
        /// Wraps the alarm in a GetActiveAlarmsResponse, so the POST body has the JSON shape of an
        /// active-alarms list. It returns true because the send is not awaited.
        /// </summary>
        private bool SendAlarm(string mibName, AlarmType type, ESeverityType eSeverity, string text, string source)
        {
            ActiveAlarm newAlarm = new ActiveAlarm();
            newAlarm.AlarmTime = System.DateTime.Now.ToString();
            newAlarm.IsBoardAlarm = false;
            newAlarm.Name = mibName;
            newAlarm.Severity = eSeverity;
            newAlarm.Source = source;
            newAlarm.Text = text;
            newAlarm.Type = type.ToString();

            GetActiveAlarmsResponse gaalarmRet = new GetActiveAlarmsResponse();
            gaalarmRet.Alarms.Add(newAlarm);

            string url = _adminMonitor.SendAlarmUrl;
            string method = MethodPost;
            string body = JsonConvert.SerializeObject(gaalarmRet);

            // The url and body are captured now, so a later configuration swap does not change
            // where this alarm goes. SendRequests is still read when the task runs.
            Task.Run(() => SendRestRequest(url, method, body));

            // The list is updated right away, without waiting for the POST to succeed.
            UpdateActiveAlarmsList(newAlarm);

            return true;
        }

        /// <summary>
        /// Matches alarms by Name and Source. A Cleared report removes the match, a non-Cleared
        /// report for an existing match is only logged, an unmatched non-Cleared report is added,
        /// and an unmatched Cleared report is logged.
        /// </summary>
        private void UpdateActiveAlarmsList(ActiveAlarm newAlarm)
        {
            bool bFound = false;

            lock (_activeAlarms)
            {
                foreach (ActiveAlarm alarm in _activeAlarms)
                {
                    if (alarm.Name.Equals(newAlarm.Name) && (alarm.Source.Equals(newAlarm.Source)))
                    {
                        bFound = true;
                        if (newAlarm.Severity == ESeverityType.Cleared)
                        {
                            // The break right after this stops the enumeration, which would
                            // otherwise throw once the list has been modified.
                            _activeAlarms.Remove(alarm);
                        }
                        else
                        {
                            log.Error("AlarmsManager: UpdateActiveAlarmsList alarm {0} {1} is duplication", alarm.Name, alarm.Source);
                        }
                        break;
                    }
                }

                if (!bFound)
                {
                    if (newAlarm.Severity == ESeverityType.Cleared)
                    {
                        log.Error("AlarmsManager: UpdateActiveAlarmsList alarm {0} {1} cleared arrived for missing alarm.", newAlarm.Name, newAlarm.Source);
                    }
                    else
                    {
                        _activeAlarms.Add(newAlarm);
                    }
                }
            }

        }


        private void SendRestartEvent()
        {
            string url = _adminMonitor.RestartUrl;
            string method = MethodPost;
            // An empty body still takes the body branch of SendRestRequest, so a POST with
            // Content-Length 0 and a JSON content type is sent.
            string body = "";

            Task.Run(() => SendRestRequest(url, method, body));
        }

        /// <summary>
        /// Returns an empty string when sending is disabled, null when an exception is caught, and
        /// otherwise the response body. The callers in this class discard the result.
        /// </summary>
        private string SendRestRequest(string url, string method, string body, string cred = null)
        {
            if (!_adminMonitor.SendRequests)
            {
                log.Info("AlarmsManager:SendRestRequest SendRequest is disabled !!!!!!");
                return "";
            }
            int bFail = 0;
            HttpStatusCode statusCode = HttpStatusCode.OK;
            string content = null;

            try
            {
                WebRequest req = WebRequest.Create(url);
                req.Method = method;

                if (cred != null)
                {
                    // The cred value is put into the Authorization header exactly as passed, with
                    // no scheme added.
                    req.Headers[HttpRequestHeader.Authorization] = cred;
                }

                log.Info("AlarmsManager:SendRestRequest Sending HTTP {0} Request: {1}", method, url);

                if (body != null)
                {
                    byte[] postBytes = Encoding.UTF8.GetBytes(body);
                    // set the content type to the correct value in case the is a POST
                    req.ContentType = "application/json";

                    // set the content-length of the posting
                    req.ContentLength = postBytes.Length;

                    // write the body posting data to the request stream
                    Stream requestStream = req.GetRequestStream();
                    requestStream.Write(postBytes, 0, postBytes.Length);
                    requestStream.Close();
                    log.Debug("AlarmsManager:SendRestRequest: The content of the request: {0}", body);

                }

                // ServicePointManager's callback is process-wide, so it applies to every HTTPS
                // request the process makes after this point, not just this one.
                ServicePointManager.ServerCertificateValidationCallback = AcceptAllCertifications;


                // GetResponse throws WebException for HTTP error status codes, so most failures
                // arrive in the catch below rather than in the else branch.
                WebResponse resp = req.GetResponse();
                if (((HttpWebResponse)resp).StatusCode == HttpStatusCode.OK)
                {
                    log.Info("AlarmsManager:SendRestRequest Response Status Code is OK and StatusDescription is: {0}", ((HttpWebResponse)resp).StatusDescription);
                }
                else
                {
                    log.Warn("AlarmsManager:SendRestRequest Request failed: {0}", ((HttpWebResponse)resp).StatusDescription);
                    bFail = 1;
                    statusCode = ((HttpWebResponse)resp).StatusCode;
                }

                Stream dataStream = resp.GetResponseStream();
                StreamReader reader = new StreamReader(dataStream);
                content = reader.ReadToEnd();
                if (content != "")
                {
                    log.Debug("AlarmsManager:SendRestRequest The content of the response: {0}", content);
                }

                reader.Close();
                dataStream.Close();
                resp.Close();
            }
            catch (WebException e)
            {
                bFail = 1;
                log.Warn("AlarmsManager:SendRestRequest A problem occured while accessing {0}: {1}", url, e.Message);
                // e.Response is null when there was no HTTP reply, for example after a DNS or
                // connection failure.
                var response = e.Response as HttpWebResponse;

                if (response != null)
                {
                    log.Error("AlarmsManager:SendRestRequest Server responded with status code: {0} ", response.StatusCode);                    
                }
            }

            catch (Exception e)
            {
                bFail = 1;
                log.Warn("AlarmsManager:SendRestRequest The following Exception was raised: {0}", e.Message);
            }

            return content;
        }

        private static readonly string MethodPost = "POST";

        /// <summary>
        /// Returns true only when the certificate passed the standard checks with no
        /// SslPolicyErrors, so any certificate with policy errors is rejected.
        /// </summary>
        public static bool AcceptAllCertifications(object sender, System.Security.Cryptography.X509Certificates.X509Certificate certification, System.Security.Cryptography.X509Certificates.X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == System.Net.Security.SslPolicyErrors.None;
        }

    }
}
