/*
 * Windows service entry class. The constructor builds the designer components, which set
 * ServiceName, before Init copies that name into SERVICE_NAME and hands it to DllHelper with the
 * app settings and alarm objects. Load creates the HTTP server, publishes it as the global
 * listener, then loads Manager, starts DllHelper and starts Manager. Each StartLoad override
 * computes its own result for configuration, SMTP, hMailServer or the converter and passes it to
 * the base, ignoring the argument it receives.
 */
using System;
using System.ComponentModel;
using System.ServiceProcess;
using F2MHelper;
using HtmlAgilityPack;

namespace M2FHM
{
    partial class M2FHM : AServiceBase
    {
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Standard component pattern: owned components are released only when disposing is true,
        /// then the base releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "M2FHM";
        }

        #region .ctor
        public M2FHM() {
            InitializeComponent();
            Init();
        }

        #endregion

        #region Overrides
        protected override void Init()
        {
            base.Init();
            SERVICE_NAME = this.ServiceName;

            DllHelper.Init(this.GetType().Namespace, SERVICE_NAME, ConfigAppSettings.Instance, AlarmM2FHM.Instance);

            logger.Info("Finished to Init service data.");
        }

        public override void Load()
        {
            logger.Info("Loading .......");
            try
            {
                _httpListener = new HttpServer();
                HttpServerBase.Global = _httpListener;
                DllHelper.SetGlobals(SocketData.Instance, _httpListener);

                var manager = Manager.Instance;
                manager.LoopFlag = true;
                manager.Load();

                DllHelper.Start();
                manager.Start();
            }
            catch (Exception e)
            {
                // Failures are logged and not rethrown, so Load returns normally even when
                // start-up stopped partway.
                logger.Error("Failed to load service. Error: '{0}'.", e.Message);
            }
        }

        public override void StartLoadConfig(bool preview_result)
        {
            bool res = DllHelper.LoadConfig(Configurations.Instance);
            base.StartLoadConfig(res);
        }

        public override void StartLoadSmtp(bool preview_result)
        {
            bool res = DllHelper.LoadSmtp(Folders.Instance, SMTP.Instance);
            base.StartLoadSmtp(res);
        }

        public override void StartLoadHmail(bool preview_result)
        {
            bool res = HMailServer.Instance.IsValid;
            // One retry: if hMailServer is not valid, ReInit runs once and validity is read again.
            if (!res)
            {
                HMailServer.Instance.ReInit();
                res = HMailServer.Instance.IsValid;
            }

            base.StartLoadHmail(res);
        }

        public override void StartLoadConverter(bool preview_result)
        {
            var ret = Converter.Instance.Upgrade();
            base.StartLoadConverter(ret);
        }

        protected override void StopLoop()
        {
            // The manager is stopped before the base loop ends.
            Manager.Instance.Stop();
            base.StopLoop();
        }
        #endregion
    }
}
