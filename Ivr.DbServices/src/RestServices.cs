/*
 * Wraps one AppHost created at construction and forwards start, stop and data initialization to
 * it. The host is exposed read-only and never replaced.
 */
namespace Ivr.DbServices
{
    public class RestServices
    {
        private AppHost _appHost;
        public AppHost AppHost
        {
            get { return _appHost; }
        }
        public RestServices()
        {
            _appHost = new AppHost();
        }

        public void Start()
        {
            _appHost.StartRestServices();
        }

        public void Stop()
        {
            _appHost.StopRestServices();
        }

        public void InitDataToDb()
        {
            _appHost.InitData();
        }

    }
}
