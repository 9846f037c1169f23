using System;
using F2MHelper;

namespace Fax_To_Email
{
    /// <summary>
    /// The fax-to-email service. Its load steps check HTTP, load the configuration from the web
    /// admin, set up the folders and check the SMTP server; then Load starts the status HTTP
    /// server and the timers of FileHandle.
    /// </summary>
    public class ACService : AServiceBase
    {
        public ACService()
        {
            ServiceName = "F2M";
            Init();
        }

        /// <summary>
        /// ServiceName is set first, so that it is copied into SERVICE_NAME.
        /// </summary>
        protected override void Init()
        {
            base.Init();
            SERVICE_NAME = ServiceName;
            DllHelper.Init(GetType().Namespace, SERVICE_NAME, ConfigAppSettings.Instance, AlarmF2M.Instance());
            logger.Info("Finished to Init service data.");
        }

        /// <summary>
        /// A failure is only logged, and the service stays up without its timers.
        /// </summary>
        public override void Load()
        {
            logger.Info("Loading .......");
            try
            {
                Status.Instance();
                _httpListener = new HttpServer();
                DllHelper.SetGlobals(SocketData.Instance, _httpListener);

                FileHandle manager = FileHandle.Instance;
                manager.Load();

                DllHelper.Start();
                manager.Start();
            }
            catch (Exception e)
            {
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

        protected override void StopLoop()
        {
            FileHandle.Instance.Stop();
            base.StopLoop();
        }
    }
}
