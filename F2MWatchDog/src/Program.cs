/*
 * Parses command-line flags, then does one of four things: installs or uninstalls this executable
 * as a Windows service, runs the F2MW service in the foreground, or hands it to the service
 * control manager. Flags are gathered over all arguments before anything runs, so their order on
 * the command line makes no difference. The actions are then tried in a fixed priority: install,
 * uninstall, console, service. Asking for both install and uninstall is rejected first.
 */
using System;
using System.Reflection;
using System.ServiceProcess;
using NLog;

namespace F2MWatchDog
{
    using System.Configuration.Install;

    class Program
    {
        private static Logger log = LogManager.GetCurrentClassLogger();

        static void Main(string[] args)
        {
            bool runConsole = false;
            bool install = false;
            bool uninstall = false;

            // An unknown argument is reported on the console together with its text, for example
            // "Error: Invalid argument '-x'".
            foreach (string arg in args)
            {                
                switch (arg)
                {
                    case "-c":
                    case "--console":
                        runConsole = true;
                        break;
                    case "-i":
                    case "--install":
                        install = true;
                        break;
                    case "-u":
                    case "--uninstall":
                        uninstall = true;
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

            // This check runs before either action, so "-i -u" never reaches the installer.
            if (install)
            {
                if (uninstall)
                {
                    Console.WriteLine("Error: install and uninstall are mutually exclusive");
                    PrintUsageAndExit(-2);
                    return;
                }
            }

            if (install)
            {
                // With only the assembly path, the installer helper installs the installers in
                // this executable; unlike uninstall, exceptions from it are not caught here.
                ManagedInstallerClass.InstallHelper(new[] { Assembly.GetExecutingAssembly().Location });
                return;
            }
            if (uninstall)
            {
                try
                {
                    // "/u" switches the installer helper to uninstall mode; a failure is printed
                    // on the console instead of escaping Main.
                    ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location });
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to uninstall service: '{0}'", ex.Message);
                }
                return;
            }

            // This is reached only when neither install nor uninstall was asked for; debugService
            // starts F2MW in this process, and the empty loop keeps Main from returning so the
            // process stays alive.
            if (runConsole)
            {
                Console.WriteLine("Running as console application. Press 'q' to stop");
                F2MW service = new F2MW();
                service.debugService();

                while (true)
                {
                }
            }

            Console.WriteLine("Add command line argument '-c' to run as console application");

            log.Info("Disabling all non-file logging targets");
            
            var servicesToRun = new ServiceBase[] { new F2MW() };
            // ServiceBase.Run blocks until the service stops.
            ServiceBase.Run(servicesToRun);            
        }

        static void PrintUsageAndExit(int code)
        {
            log.Info("PrintUsageAndExit: " + code);
        }
    }
}
