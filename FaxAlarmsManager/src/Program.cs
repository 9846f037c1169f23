/*
 * Serves as the process entry point and picks one of four modes from the command line: install the
 * Windows service, uninstall it, run the Application in a console, or, with no arguments, hand
 * control to the service controller through MainAgentService. The arguments set flags first, and
 * the flags are then checked in a fixed order, so the first matching branch wins. Help and any
 * invalid argument print usage and end the process right away.
 */
using FaxAlarmsManager.Extensions;
using FaxAlarmsManager.WindowsService;
using NLog;
using System;
using System.Configuration.Install;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;

namespace FaxAlarmsManager
{
    class Program
    {
        private static readonly Logger log = LogManager.GetCurrentClassLogger();

        static void Main(string[] args)
        {
            // The handler is registered before anything else, so exceptions thrown during argument
            // handling, install or startup are logged as Fatal.
            AppDomain.CurrentDomain.UnhandledException += Application.UnhandledExceptionHandler;

            bool asConsoleApp = false;
            bool install = false;
            bool uninstall = false;

            bool invalidArgumentsFound = false;

            foreach (string arg in args)
            {
                if (!invalidArgumentsFound)
                {
                    // Each known argument only sets its flag, so repeating it changes nothing.
                    // "-h" or an unknown argument exits inside PrintUsageAndExit, so later
                    // arguments are never read; for example, "-c -x" reports "-x" and exits with
                    // -2.
                    switch (arg)
                    {
                        case "-c": // Fall through
                        case "--console":
                            asConsoleApp = true;
                            break;

                        case "-i": // Fall through
                        case "--install":
                            install = true;
                            break;

                        case "-u": // Fall through
                        case "--uninstall":
                            uninstall = true;
                            break;

                        case "-h": // Fall through
                        case "--help":
                            PrintUsageAndExit(0);
                            break;

                        default:
                            Console.WriteLine("\r\nError: Invalid argument '{0}'\r\n", arg);
                            PrintUsageAndExit(-2);
                            break;
                    }
                }
            }

            // Only install+console and install+uninstall are rejected. For "-u -c", the uninstall
            // branch comes before the console branch, so the service is uninstalled and the
            // console flag is ignored.
            if (install && asConsoleApp)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\r\nError: install and console are mutually exclusive");
                Console.ResetColor();
                PrintUsageAndExit(-2);
            }
            else if (install && uninstall)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\r\nError: install and uninstall are mutually exclusive");
                Console.ResetColor();
                PrintUsageAndExit(-2);
            }
            else if (install)
            {
                try
                {
                    // InstallHelper runs the installers found in this executable, which is where
                    // ProjectInstaller comes in. A failure is only logged as a warning, and Main
                    // then returns normally.
                    ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });
                }
                catch (Exception ex)
                {
                    log.WarnException(ex, "Service install fail");
                }
            }
            else if (uninstall)
            {
                try
                {
                    // "/u" makes InstallHelper run the same installers in uninstall mode.
                    ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location });
                }
                catch (Exception ex)
                {
                    log.InfoException(ex, "Service uninstall fail");
                }
            }
            else if (asConsoleApp)
            {
                Console.WriteLine("Running as console application. Press 'q' to stop");
                Application app = new Application();
                // Start returns while components are still starting on a background task. The
                // sleeping loop below has no exit and keeps the process alive until it is ended
                // from outside.
                app.Start();
                while (true)
                {
                    Thread.Sleep(5000);
                }
            }
            else
            {
                Console.WriteLine("\r\nAdd command line argument '-c' to run as console application");
                // ServiceBase.Run blocks while the service runs, and MainAgentService.OnStart
                // starts the Application.
                ServiceBase.Run(new MainAgentService());
            }
        }

        /// <summary>
        /// Prints usage and ends the process through Environment.Exit, so this method never returns
        /// to Main. Callers pass 0 for help and -2 for bad arguments.
        /// </summary>
        private static void PrintUsageAndExit(int exitCode)
        {
            string exeFile = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

            Console.WriteLine("\r\nUsage: {0} [-c|--console] [-i|--install] [-u|--uninstall]", exeFile);
            Console.WriteLine("\nArguments:");
            Console.WriteLine("-c|--console\t\t: Run as console application.");
            Console.WriteLine("-i|--install\t\t: Install as Windows service.");
            Console.WriteLine("-u|--uninstall\t\t: Uninstall as Windows service.");
            Console.WriteLine("-h|--help\t\t: This help.");
            Console.WriteLine("\r\nAt least one argument is required.\r\n");

            Environment.Exit(exitCode);
        }
    }
}
