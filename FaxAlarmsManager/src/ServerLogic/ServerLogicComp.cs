/*
 * An application component whose Start logs and initializes the shared AlarmsManager instance.
 * Stop does nothing, so that manager is not shut down here.
 */
using NLog;


namespace FaxAlarmsManager.ServerLogic
{
    public class ServerLogicComp : IAppComponent
    {
        private static readonly NLog.Logger log = NLog.LogManager.GetCurrentClassLogger();

        #region IAppComponent
        public ServerLogicComp()
        {
        }

        public string Name { get { return "Server Logic"; } }

        public void Start()
        {
            log.Info("Starting server logic ");
            AlarmsManager.Instance.Init();
        }

        public void Stop()
        {
        }
        #endregion

     }




}
