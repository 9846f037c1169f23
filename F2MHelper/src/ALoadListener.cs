/*
 * Drives a staged service startup. Each successful load event starts the next stage on the service
 * instance carried in the event. The FINISHED stage, or any failed stage, ends in
 * HandleLoadResult.
 */
using NLog;


namespace F2MHelper
{
    /// <summary> Load performing method 
    /// It chains the service loading steps: LoadHttp -> LoadRunning -> LoadConfig -> LoadSmtp -> LoadHmail -> LoadConverter -> LoadFinished -> HandleLoadResult
    /// </summary> 
    public class ALoadListener
    {
        protected static Logger logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Each stage passes its own success flag forward. This branch runs only when that flag is
        /// true, so res is always true inside the switch.
        /// </summary>
        public void HandleLoad(object o, ALoadEventArgs e)
        {
            logger.Info("Raised loading event from: {0} with result: {1}", e.LoadedName, e.Result);
            bool res = e.Result;
            if (e.Result)
            {
                LoadEnum load = e.LoadedName;
                // A successful event whose stage is not listed below starts nothing further, so
                // the chain stops there without calling HandleLoadResult.
                switch (load)
                {
                    case LoadEnum.STARTING: // initial step
                        e.ServiceInstance.StartLoadHttp(res);
                        break;
                    case LoadEnum.HTTP:
                        e.ServiceInstance.StartLoadRunning(res);
                        break;
                    case LoadEnum.RUNNING:
                        e.ServiceInstance.StartLoadConfig(res);
                        break;
                    case LoadEnum.CONFIG:
                        e.ServiceInstance.StartLoadSmtp(res);
                        break;
                    case LoadEnum.SMTP:
                        e.ServiceInstance.StartLoadHmail(res);
                        break;
                    case LoadEnum.HMAIL:
                        e.ServiceInstance.StartLoadConverter(res);
                        break;
                    case LoadEnum.CONVERTER:
                        e.ServiceInstance.StartLoadFinished(res);
                        break;
                    case LoadEnum.FINISHED:
                        e.ServiceInstance.HandleLoadResult(e);
                        break;
                }
            }
            else // a loading step failed
                e.ServiceInstance.HandleLoadResult(e);
        }

    }
}
