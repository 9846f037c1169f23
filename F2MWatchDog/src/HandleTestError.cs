using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// What to do after a test call: retry on the short interval, and restart the fax receiver.
    /// </summary>
    public class HandleResult
    {
        public HandleResult(bool isChangeInterval, bool isRestart)
        {
            IsChangeInterval = isChangeInterval;
            IsRestart = isRestart;
        }

        public bool IsChangeInterval { get; protected set; }
        public bool IsRestart { get; protected set; }
    }

    /// <summary>
    /// Handles a test call the fax receiver did not accept: alarm, tell the web admin, and
    /// restart the fax receiver services.
    /// </summary>
    public class HandleTestError
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public HandleResult HandleError()
        {
            AlarmF2MW.Instance().WriteAlarm(Properties.Resources.alarm_fax_receiver_not_reponding);
            WebRequestManager.TestSendFaxResult(Configurations.Instance.WebAdminUriBuilder, WatchTestFaxError.FAX_SERVICE_DOWN.ToString());
            return new HandleResult(true, true);
        }

        public void Restart(bool restart)
        {
            if (!restart)
                return;
            foreach (var service in new[] { FaxReceiverServices.BladeWare, FaxReceiverServices.Fax_Receiver })
            {
                HttpError result = Utils.RestartService(service.ToString(), ConfigAppSettings.Instance.serviceWaitTimeout);
                logger.Info("Restart of the fax receiver service {0}: {1}.", service, result);
            }
        }
    }
}
