/*
 * Holds SMTP connection settings and builds a new SmtpClient from them on every Client access. It
 * also offers a plain TCP reachability test and a text dump of the settings that shows only the
 * password's length. Global gives a shared instance that is created lazily under a lock and can be
 * replaced through its setter. The settings have protected setters, so they are filled in by Init
 * at construction or by subclasses, and GetHost supplies a host when none is set.
 */
using System;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Net.Mail;
using System.Text;

namespace F2MHelper {
    public class SMTPBase : ABase {

        protected SmtpClient _client;
        /// <summary>
        /// Backing field for Global, read and written only under the lock on typeof(SMTPBase).
        /// </summary>
        protected static SMTPBase global;

        protected SMTPBase() {
            Init();
        }

        /// <summary>
        /// Proves only that a TCP connection to Host:Port opens; no SMTP exchange takes place. A
        /// failure is logged as fatal and also written as an alarm through AlarmBase.Global.
        /// </summary>
        public bool IsValidServer() {

            TcpClient tcpClient = null;
            bool result = false;

            try {

                tcpClient = new TcpClient();
                tcpClient.Connect(Host, Port);
                result = true;

            } catch (Exception ex) {

                string msg = Utils.FormatString("SMTP server \'{0}:{1}\' is not valid, failed to TCP connect. Error: \'{2}\'", Host, Port, ex.Message);

                logger.Fatal(msg);
                AlarmBase.Global.WriteAlarm(msg);

            } finally {

                try {
                    // Closes only a connection that actually opened. A failed connect leaves
                    // nothing to close.
                    if (tcpClient != null && tcpClient.Connected) {
                        tcpClient.Close();
                    }
                } catch (Exception ex) {
                    logger.Error("Finally failed (IsValidServer) to close TCP. Error: {0}", ex.Message);
                }
            }
            return result;
        }

        /// <summary>
        /// Host used when Host is empty; this base version returns "", so subclasses override it to
        /// give a real server.
        /// </summary>
        protected virtual string GetHost() {
            return string.Empty;
        }

        #region Params

        public string Host { get; protected set; }
        public int Port { get; protected set; }
        protected string HostName { get; set; }
        protected string SMTP_UN { get; set; }
        protected string SMTP_PASW { get; set; }

        [DefaultValue(false)]
        protected bool SMTP_USE_DEFAULT_CREDENTIALS { get; set; }

        [DefaultValue(false)]
        protected bool SMTP_ENABLE_SSL { get; set; }

        /// <summary>
        /// Each get builds a new client and overwrites _client, so settings changed in between are
        /// picked up. On an exception the partly configured client is still returned.
        /// </summary>
        public SmtpClient Client {

            get {
                _client = new SmtpClient();

                try {

                    _client.Port = Port;
                    _client.UseDefaultCredentials = SMTP_USE_DEFAULT_CREDENTIALS;

                    // When Host is empty it is filled from GetHost and stored, so later accesses
                    // skip this branch.
                    if (string.IsNullOrEmpty(Host)) {
                        _client.DeliveryMethod = SmtpDeliveryMethod.Network;
                        Host = GetHost();
                    }

                    _client.Host = Host;

                    _client.EnableSsl = SMTP_ENABLE_SSL;

                    // Credentials are set only when both the user name and the password are
                    // non-empty; otherwise the client keeps whatever UseDefaultCredentials gave
                    // it.
                    if (!string.IsNullOrEmpty(SMTP_UN) && !string.IsNullOrEmpty(SMTP_PASW)) {
                        _client.Credentials = new NetworkCredential(SMTP_UN, SMTP_PASW);
                    }

                    _client.Timeout = 300000; // 300 second

                } catch (Exception ex) {

                    logger.Error("=============================== Failed to create SMTP client =============================================");
                    logger.Error("Message: {0}. ", ex.Message);
                    logger.Error("Inner Exception: {0}.", ex.InnerException);
                    logger.Error("StackTrace: {0}", ex.StackTrace);
                    logger.Error("=============================== Failed to create SMTP client =============================================");

                }

                return _client;
            }
        }

        /// <summary>
        /// Lazily creates one shared instance. The setter lets another instance, such as a
        /// subclass, take its place.
        /// </summary>
        public static SMTPBase Global {
            get {
                lock (typeof(SMTPBase)) {
                    if (global == null) {
                        global = new SMTPBase();
                    }
                }
                return global;
            }

            set {
                lock (typeof(SMTPBase)) {
                    global = value;
                }
            }
        }

        #endregion

        #region From IDisposable interface

        /// <summary>
        /// Drops the client reference only when the base Dispose reports success, and passes that
        /// result on.
        /// </summary>
        public override bool Dispose() {

            if (base.Dispose()) {
                _client = null;
                return true;
            }
            return false;
        }

        #endregion

        /// <summary>
        /// Each Client access here builds a new SmtpClient, so every line reflects the current
        /// settings, and GetHost may fill Host on the first access.
        /// </summary>
        public string Client2String() {

            StringBuilder sb = new StringBuilder();
            sb.Append("SMTP DATA: ");
            sb.Append(Environment.NewLine);
            sb.Append("Host: ");
            sb.Append(Client.Host);
            sb.Append(Environment.NewLine);
            sb.Append("Port: ");
            sb.Append(Client.Port);
            sb.Append(Environment.NewLine);
            sb.Append("DeliveryMethod: ");
            sb.Append(Client.DeliveryMethod);
            sb.Append(Environment.NewLine);
            sb.Append("SMTP_ENABLE_SSL: ");
            sb.Append(Client.EnableSsl);
            sb.Append(Environment.NewLine);
            sb.Append("SMTP_USE_DEFAULT_CREDENTIALS: ");
            sb.Append(Client.UseDefaultCredentials);
            sb.Append(Environment.NewLine);
            sb.Append("SMTP_UN: ");
            sb.Append(SMTP_UN);
            sb.Append(Environment.NewLine);
            sb.Append("SMTP_PASW: ");
            // Only the length is shown; for example, an 8-character password appears as " length =
            // 8" and an empty one as nothing.
            sb.Append(string.IsNullOrEmpty(SMTP_PASW) ? "" : " length = " + SMTP_PASW.Length);
            sb.Append(Environment.NewLine);

            return sb.ToString();
        }
    }
}
