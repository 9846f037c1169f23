/*
 * Entry point for the fax-to-email Windows service. It collects flags from the command line, then
 * installs or uninstalls the service through the framework installer, runs ACService in the
 * console for debugging, or hands ACService to the service control manager. Install and uninstall
 * together are rejected.
 */
using System;
using System.ServiceProcess;
using System.Configuration.Install;
using System.Reflection;
using NLog;
namespace Fax_To_Email {
    class Program {
        private static Logger log = NLog.LogManager.GetCurrentClassLogger();
        static void Main(string[] args) {

            bool isConsole = false;
            bool isInstall = false;
            bool isUninstall = false;
            
            // Flags accumulate over all arguments, so their order does not matter; with "-c -i"
            // both are set, and install wins because the console branch is never reached.
            foreach (string arg in args) {
                switch (arg) {
                    case "-c":
                    case "--console":
                        isConsole = true;
                        break;

                    case "-i":
                    case "--install":
                        isInstall = true;
                        break;

                    case "-u":
                    case "--uninstall":
                        isUninstall = true;
                        break;

                    case "-h":
                    case "--help":
                        PrintUsageAndExit(0);
                        break;

                    default:
                        Console.WriteLine("Error: Invalid argument '{0}'", arg);
                        PrintUsageAndExit(-2);
                        break;
                }
            }

            // are the more than one type of invocation?
            if (isInstall) {
                if (isUninstall) {
                    Console.WriteLine("Error: install and uninstall are mutually exclusive");
                    PrintUsageAndExit(-2);
                    return;
                }
                // Runs the installers contained in this executable, as installutil would.
                ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });

            }
            else if (isUninstall) {
                try {
                    // A leading "/u" switches InstallHelper to uninstall; a failure is printed to
                    // the console, not thrown.
                    ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
                }
                catch (Exception e) {
                    Console.WriteLine("Failed to uninstall service: '{0}'", e.Message);
                }

            }
            else {

                if (isConsole) {
                    Console.WriteLine("Running as console application. Press 'q' to stop");
                    ACService service = new ACService();                                        
                    // Builds the same ACService used in service mode and calls its debugService
                    // entry from this process.
                    service.debugService();
                    while (true) ;

                }
                else {
                    Console.WriteLine("Add command line argument '-c' to run as console application");

                    log.Info("Disabling all non-file logging targets"); 

                    ServiceBase[] ServicesToRun = new ServiceBase[] { new ACService() };
                    // ServiceBase.Run blocks until the service stops, and it works only when the
                    // service control manager starts the process.
                    ServiceBase.Run(ServicesToRun);
                }
            }
        }

        private static void PrintUsageAndExit(int code) {
            log.Info("PrintUsageAndExit: " + code);
        }
    }
}
