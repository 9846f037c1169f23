/*
 * Windows service host: the constructor names it F2MW and runs Init, which registers that name,
 * the namespace, the app settings and the alarm writer with DllHelper. Load then builds the HTTP
 * server, shares it with the base class and DllHelper, starts DllHelper, and brings up the status
 * singleton, the printer and the four timers in that order. The config and SMTP load hooks hand
 * DllHelper's load results to the base class.
 */
using System;
using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// The fax watchdog service. Its load steps start the HTTP control API, then the test fax,
    /// printer, M2F log file and clean-up timers.
    /// </summary>
    public class F2MW : AServiceBase
    {
        public F2MW()
        {
            this.ServiceName = "F2MW";
            // Init copies ServiceName into SERVICE_NAME, so the name must be set on the line
            // before.
            Init();
        }

        protected override void Init()
        {
            base.Init();
            SERVICE_NAME = this.ServiceName;
            DllHelper.Init(this.GetType().Namespace, SERVICE_NAME, ConfigAppSettings.Instance, AlarmF2MW.Instance());
            logger.Info("Finished to Init service data.");
        }

        public override void Load()
        {
            logger.Info("Loading .......");
            try
            {
                _httpListener = new HttpServer();
                // The base class and DllHelper get the same listener before DllHelper.Start runs.
                HttpServerBase.Global = _httpListener;
                DllHelper.SetGlobals(SocketData.Instance, _httpListener);
                DllHelper.Start();
                Status.Instance();
                SPrinter.Instance.Start();
                SolvoliaTimer.Instance.Start();
                SolvoliaEmailTimer.Instance.Start();
                M2FLogFileTimer.Instance.Start();
                F2MTimer.Instance.Start();
            }
            catch (Exception e)
            {
                // An exception here skips every start call after the one that threw, and the
                // service keeps running.
                logger.Error("Failed to load service. Error: '{0}'.", e.Message);
            }
        }

        public override void StartLoadConfig(bool preview_result)
        {
            base.StartLoadConfig(DllHelper.LoadConfig(Configurations.Instance));
        }

        public override void StartLoadSmtp(bool preview_result)
        {
            base.StartLoadSmtp(DllHelper.LoadSmtp(Folders.Instance, SMTP.Instance));
        }
    }
}
