/*
 * Starts and stops the program's two components as one unit, for both console and service hosting:
 * ServerLogicComp first, then OwinSelfHost. Start fills the component list, hooks the
 * unobserved-task handler and returns at once, while StartComponents starts each component in list
 * order on a thread-pool task. Stop walks the same list backwards, so the web server stops before
 * the server logic. UnhandledExceptionHandler is static so Program and MainAgentService can attach
 * it to the AppDomain before any Application exists.
 */
using FaxAlarmsManager.ServerLogic;
using FaxAlarmsManager.Extensions;
using FaxAlarmsManager.WebServerForACS;
using NLog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace FaxAlarmsManager
{
    class Application
    {
        /// <summary>
        /// Components are kept in start order, and Stop depends on that order because it reverses
        /// it.
        /// </summary>
        private List<IAppComponent> _appComponentsList;

        public Application()
        {
            _appComponentsList = new List<IAppComponent>();
        }

        public void Start()
        {
            // Under service the default is "System32", change it to the 'exe' location
            Environment.CurrentDirectory = System.AppDomain.CurrentDomain.BaseDirectory;

            string exeFile = Assembly.GetExecutingAssembly().Location;
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            log.Info("================= Starting '{0}' version '{1}' =================", exeFile, version);
            log.Info("CurrentDirectory: '{0}", Environment.CurrentDirectory);

            // The handler is hooked before the start task is queued, so a start failure that
            // nothing awaits still gets logged.
            TaskScheduler.UnobservedTaskException += TaskSchedulerUnobservedTaskException;

            _appComponentsList.Add(new ServerLogicComp());
            _appComponentsList.Add(new OwinSelfHost());

            // Start does not wait for this task. An exception from StartComponents never reaches
            // Start's caller; it shows up only through TaskSchedulerUnobservedTaskException once
            // the faulted task is collected.
            Task.Run(() =>
            {
                StartComponents();
             
            });

            log.Info("Start app end");
        }

        private void StartComponents()
        {
            int i = 0;
            foreach (IAppComponent appComponent in _appComponentsList)
            {
                try
                {
                    log.Info("Starting application component '{0}'", appComponent.Name);
                    appComponent.Start();
                    log.Info("Application component '{0}' started", appComponent.Name);
                }
                catch (Exception e)
                {
                    log.FatalException(e, "Failed to start application component '{0}'", appComponent.Name);
                    // Rethrowing ends the loop. Components after the failed one are never started,
                    // and those already started keep running.
                    throw;
                }

                i++;
            }
            log.Info("---------- All component started------------");
        }

        public void Stop()
        {
            foreach (IAppComponent appComponent in _appComponentsList.AsEnumerable().Reverse())
            {
                try
                {
                    log.Info("Stopping '{0}'", appComponent.Name);
                    appComponent.Stop();
                    log.Info("'{0}' stopped", appComponent.Name);
                }
                catch (Exception e)
                {
                    // A failed stop is only logged, so every remaining component still gets its
                    // Stop call.
                    log.Warn(e, "Failed to stop application component. Ignoring");
                }
            }
        }

        private void TaskSchedulerUnobservedTaskException(object sender, UnobservedTaskExceptionEventArgs e)
        {
            // Marking the exception observed keeps the runtime from escalating it. The top
            // exception is logged first, then each InnerException down the chain; for example, an
            // AggregateException wrapping an IOException gives two entries.
            e.SetObserved();
            log.Error(e.Exception, "Unhandled TaskScheduler exception");
            for (Exception ex = e.Exception.InnerException; ex != null; ex = ex.InnerException)
            {
                log.ErrorException(ex, "Unhandled exception at:\r\n{0}", ex.StackTrace);
            }
        }

        public static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                log.FatalException(ex, "Unhandled exception. Terminating: '{0}'", e.IsTerminating);
            }
            else
            {
                ex = new Exception("Unhandled exception");
                log.FatalException(ex, "Unhandled exception without exception?");
            }

            throw ex;
        }

        private static readonly Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Public static state shared process-wide: the event starts unsignalled and the flag
        /// starts false.
        /// </summary>
        public static ManualResetEvent oSignalInitEvent = new ManualResetEvent(false);
        public static bool isSnmpInitilized = false;
    }
}
