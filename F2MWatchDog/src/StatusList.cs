/*
 * Turns a comma-separated list of service names into ServiceStatus entries. Empty names, and names
 * that Utils.GetRealServiceName cannot resolve, are skipped with a warning. Errors are logged
 * rather than thrown, so All holds only the entries that were built. Services keeps the raw input
 * string.
 */
namespace F2MWatchDog
{
    using System;
    using System.Collections.Generic;
    using NLog;

    using F2MHelper;

    public class StatusList
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public StatusList(string services)
        {
            Init(services);
        }
        protected void Init(string services)
        {
            this.Services = services;
            // All is created before the try, so it is an empty list rather than null even when
            // services is null; in that case Split throws and the outer catch logs it.
            this.All = new List<ServiceStatus>();
            try
            {
                // Split keeps empty items and does not trim: "a,,b" gives three items with an
                // empty middle, and "a, b" sends " b" as-is to GetRealServiceName.
                string[] inputServices = services.Split(new char[] { ',' });
                string realServiceName;
                foreach (string serv in inputServices)
                {
                    if (string.IsNullOrEmpty(serv))
                    {
                        logger.Warn("Try to get status of the service, which empty string");
                    }
                    else
                    {
                        realServiceName = Utils.GetRealServiceName(serv);
                        if (string.IsNullOrEmpty(realServiceName))
                        {
                            logger.Warn("Try to get status of the service, which not found: {0} ", serv);
                        }
                        else
                        {
                            // A constructor failure drops only this entry, and the loop continues;
                            // duplicates such as "a,a" are each added.
                            try
                            {
                                logger.Info("Start to add service to list: {0}", realServiceName);
                                All.Add(new ServiceStatus(realServiceName));
                            }
                            catch (Exception ex1)
                            {
                                logger.Error("Failed to add new service: '{0}'. Error : '{1}'", serv, ex1.Message);

                                logger.Error("THERE IS NOT A SERVICE : '{0}'.", serv);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { logger.Error("Failed to fill the list of the services from request string: '{0}'. Error : '{1}'", services, ex.Message); }
        }
        public string Services { get; protected set; }
        public List<ServiceStatus> All { get; protected set; }
    }
}
