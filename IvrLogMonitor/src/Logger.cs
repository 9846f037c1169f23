using System;
using System.Collections.Generic;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using NLog;

namespace IvrLogMonitor
{
    /// <summary>
    /// Owns the UDP receiver and two timers. Registers with the log server, renews every four
    /// minutes and asks each hour whether to go on.
    /// </summary>
    class Logger
    {
        static private NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        // Log Server methods 
        public static string AddLogTargetMethodName = "ivrs/addUdpLogTarget";
        /// <summary>
        /// Paths are relative and resolved against the host URL in HttpPost.
        /// </summary>
        public static string RemoveTargetMethodName = "ivrs/removeUdpLogTarget";

        private string _publisherHost;

        private int _udpPort;
        
        private UDPReceive _udpReceive;
        
        // We sync when modifying state and cleanup
        private object _sync;

        /// <summary>
        /// 4 * 60 * 1000 = 240000 ms.
        /// </summary>
        private const long _renewSubscribeIntervalMs = 4 * 60 * 1000; // renew subscribe - 4 min
        
        // Interval to ask user confirmation   
        private const long _continueConfirmIntervalMs = 60 * 60 * 1000;  // ask continue - 1 hour

        private System.Threading.Timer _continueConfirmTimer;
        
        private System.Threading.Timer _renewSubscribeTimer;
              
        // For classify info levels
        Regex _levelRegex = new Regex("\\d+ (Trace|Debug|Info|Warn|Error|Fatal)", RegexOptions.Compiled);

        private const string _message_Do_you_want_continue_logging = "Do you want continue logging ?";
        private const string _caption = "Log Monitor";

        public Logger(string publisherHost, int udpPort)
        {
            _publisherHost = publisherHost;
            _udpPort = udpPort;
            _sync = new object();
        }

        public void Run()
        {
            _udpReceive = new UDPReceive(_udpPort);
            _udpReceive.UdpBytesReceived += udpReceive_UdpBytesReceived;
            
            log.Info("\nListening for messages...\n");
            
            _udpReceive.Start();

                 // Set RenewSubscribe to 0 start immediately and renew later.
            _renewSubscribeTimer = new System.Threading.Timer(OnRenewSubscribeTimedEvent);
            // A due time of 0 registers at once on a pool thread, then repeats every 240000 ms.
            _renewSubscribeTimer.Change(0, _renewSubscribeIntervalMs);

            // Set one hour to stop and ask continue to continue
            AutoResetEvent autoEvent = new AutoResetEvent(false);
            
            // A period of 0 makes the confirm timer fire once. The callback re-arms it with Change
            // after a Yes.
            _continueConfirmTimer = new System.Threading.Timer(OnContinueConfirmTimedEvent, autoEvent, _continueConfirmIntervalMs, 0);

            // Run's thread waits here until the user answers No, then runs Clean itself.
            autoEvent.WaitOne();

            Clean();
        }

        // Called by user keyboard 'q' command via Main program
        public void Clean()
        {
            // Clean is reached from both Loop and Run. The lock keeps the two calls from
            // interleaving.
            lock (_sync)
            {
                log.Debug("IvrLogMonitor starting clean its own resources");
                
                try
                {
                    if (_continueConfirmTimer != null)
                        _continueConfirmTimer.Dispose();
                    
                    if (_renewSubscribeTimer != null)
                        _renewSubscribeTimer.Dispose();

                    if (_udpReceive != null)
                        _udpReceive.End();

                    _udpReceive.UdpBytesReceived -= udpReceive_UdpBytesReceived;

                    // Removal is sent after the renewal timer is disposed, so no new renewal is
                    // scheduled after it.
                    UnSubscribe();

                    log.Debug("IvrLogMonitor finished clean its own resources");
                }
            
                catch (Exception ex)
                {
                    // A failure is only logged, and the steps after the failing one are skipped.
                    log.WarnException("error in Clean()", ex);
                }
            }
        }

        // Add Log Monitor (udp target) via REST. Recall / renew are must every <_renewSubscribeIntervalMs>
        public void RenewSubscribe()
        {
             List<NameValuePair> pairs = new List<NameValuePair>();

             // Observer (Log Monitor udp) parameters: only port is mandatory, default IP address where log listener is running(127.0.0.1)
             // To transfer messages between different machines add param 'IPAddress'(IP of target machine) to URL. 
             pairs.Add(new NameValuePair() { Name = "Port", Value = _udpPort.ToString() });
             // Layout identifier must start with "CopyFromTarget:". After colon, should be 'classname' that will be added to the received 
             // message to indicate a source/sender (example "CopyFromTarget:console" )
             pairs.Add(new NameValuePair() { Name = "Layout", Value = "CopyFromTarget:console" });
             // Level (Debug , Info, etc) 
             pairs.Add(new NameValuePair() { Name = "level", Value = "Debug" });

             // At Warning level, send failures are logged but parameter dumps are not.
             HttpPost webClient = new HttpPost(_publisherHost, AddLogTargetMethodName, pairs);
             webClient._displayInfoLevel = DebugLevel.Warning;
             webClient.Request();
         }

        public void UnSubscribe()
        {
            List<NameValuePair> pairs = new List<NameValuePair>();
            pairs.Add(new NameValuePair() { Name = "Port", Value = _udpPort.ToString() });

            HttpPost webClient = new HttpPost(_publisherHost, RemoveTargetMethodName, pairs);
            // At Error level the exception detail of a failed send is suppressed; Request still
            // logs its warning lines.
            webClient.Request();
        }

        // Classify/distribute displaying the received text by type (Trace/Debug/Info/Warn/Error/Fatal) 
        public void DisplayReceivedText(string s)
        {
            // Extract log level   
            Match matchLevel = _levelRegex.Match(s);

            // Needs digits, a space, then a level name, e.g. "0012 Warn disk low" is logged as
            // Warn. The first match decides.
            if (matchLevel.Success && matchLevel.Groups.Count >= 2)
            {               
                string level = matchLevel.Groups[1].Value;
                switch (level)
                {
                    case "Trace":
                        log.Trace(s);
                        break;
                    case "Debug":
                        log.Debug(s);
                        break;
                    case "Info":
                        log.Info(s);
                        break;
                    case "Warn":
                        log.Warn(s);
                        break;
                    case "Error":
                        log.Error(s);
                        break;
                    case "Fatal":
                        log.Fatal(s);
                        break;
                   default:
                        log.Error("Unknown level '{0}'. {1}", level, s);
                        break;
                }
            }

            else
            {
                log.Error("Unknown level {0}", s);
            }
        }

        // UdpReceive will dispatch received bytes to event handler
        public void udpReceive_UdpBytesReceived(object sender, UdpBytesReceivedEventArgs e)
        {
            var bytes = e.Bytes;

            // ASCII decoding turns every byte above 127 into '?', so non-ASCII text arrives
            // altered.
            string str = Encoding.ASCII.GetString(bytes);
            
            DisplayReceivedText(str);
        }

        /// <summary>
        /// Renewes subscribe to get udp messages
        /// </summary>
        private void OnRenewSubscribeTimedEvent(Object stateInfo)
        {
            RenewSubscribe();
        }

        /// <summary>
        /// Ask after one hour continue or stop logging 
        /// </summary>
        private void OnContinueConfirmTimedEvent(Object stateInfo)
        {
            // Renewals pause while the dialog is open. MessageBox.Show blocks this pool thread
            // until the user answers.
            _renewSubscribeTimer.Change(Timeout.Infinite, 0);
            
            if (MessageBox.Show(_message_Do_you_want_continue_logging, _caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                // Stop main thread
                AutoResetEvent autoEvent = (AutoResetEvent)stateInfo;

                // Releases WaitOne in Run, which then calls Clean.
                autoEvent.Set();

                return;
            }

            _continueConfirmTimer.Change(_continueConfirmIntervalMs, 0);

            // After Yes, the hour restarts and the registration is renewed at once, covering the
            // time the dialog was open.
            _renewSubscribeTimer.Change(0, _renewSubscribeIntervalMs);
        }
    }
}
