/*
 * Entry point that parses the command-line switches and picks one mode. The modes are checked in
 * this order: install, uninstall, console, print metadata, and finally Windows service when no
 * mode switch is set. So -u with -c only uninstalls, and -c with --printConfigMetadata runs the
 * console. PrintUsageAndExit ends the process during parsing on -h or an unknown argument, so
 * later arguments are never examined. Console and metadata runs create Application directly;
 * service mode hands control to ServiceBase.Run with IvrService.
 */
using System;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using Ivr.WinService;
using NLog;

namespace Ivr
{
    class Program
    {
        private static Logger log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Logged by Application.Start at startup.
        /// </summary>
        public static string art = @"

__/\\\\\\\\\\\__/\\\________/\\\____/\\\\\\\\\_____        
 _\/////\\\///__\/\\\_______\/\\\__/\\\///////\\\___       
  _____\/\\\_____\//\\\______/\\\__\/\\\_____\/\\\___      
   _____\/\\\______\//\\\____/\\\___\/\\\\\\\\\\\/____     
    _____\/\\\_______\//\\\__/\\\____\/\\\//////\\\____    
     _____\/\\\________\//\\\/\\\_____\/\\\____\//\\\___   
      _____\/\\\_________\//\\\\\______\/\\\_____\//\\\__  
       __/\\\\\\\\\\\______\//\\\_______\/\\\______\//\\\_ 
        _\///////////________\///________\///________\///__     
                            
";

        public static string[] arguments = null;

        static void Main(string[] args)
        {
            AppDomain.CurrentDomain.UnhandledException += UnhandledExceptionHandler;

            arguments = args;

            // Command line switches
            bool inConsoleMode = false;
            bool installAsService = false;
            bool uninstallAsService = false;
            bool printMetadata = false;

            // Matching is exact and case-sensitive, so "-C" or "--Console" counts as an invalid
            // argument.
            foreach (string arg in args)
            {
                switch (arg)
                {
                    case "-c":
                    case "--console":
                        inConsoleMode = true;
                        break;

                    case "-i":
                    case "--install":
                        installAsService = true;
                        break;

                    case "-u":
                    case "--uninstall":
                        uninstallAsService = true;
                        break;

                    case "--printConfigMetadata":
                        printMetadata = true;
                        break;

                    case "-h":
                    case "--help":
                        PrintUsageAndExit(0);
                        break;

                    default:
                        Console.WriteLine("\r\nError: Invalid argument '{0}'\r\n", arg);
                        PrintUsageAndExit(-2);
                        break;
                    
                }
            }

            // And now just match
            if (installAsService && inConsoleMode)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\r\nError: install and console are mutually exclusive");
                Console.ResetColor();

                PrintUsageAndExit(-2);
                return; // Can't reach here - PrintUsageAndExit return type is void
            }
            
            if (installAsService && uninstallAsService)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("\r\nError: install and uninstall are mutually exclusive");
                Console.ResetColor();

                PrintUsageAndExit(-2);
                return; // Can't reach here - PrintUsageAndExit return type is void
            }

            if (installAsService)
            {
                string location = Assembly.GetExecutingAssembly().Location;
                // InstallHelper runs the installers this assembly marks with RunInstaller. Unlike
                // uninstall below, an install failure is not caught here.
                ManagedInstallerClass.InstallHelper(new[] { location });
                return;
            }
            else if (uninstallAsService)
            {
                try
                {
                    ManagedInstallerClass.InstallHelper(new[] { "/u", Assembly.GetExecutingAssembly().Location });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"\r\nFailed to uninstall service: '{ex.Message}'");
                }

                return;
            }
            else if (inConsoleMode)
            {
                Console.WriteLine("Running as console application. Press 'q' to stop");
                // Uses the executable's folder as the working directory so relative paths resolve
                // as they do under IvrService.OnStart.
                Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;
                Application app = new Application();
                app.Start();

                // ReadKey(true) does not echo the key. Any key other than lowercase q prompts
                // again.
                do
                {
                    Console.WriteLine("Press 'q' to stop application");
                } while (Console.ReadKey(true).KeyChar != 'q');

                app.Stop();

                Console.WriteLine("Application is stopped. Press any key to quit...");
                Console.ReadKey();

                return;
            }
            else if (printMetadata)
            {
                // Start is never called on this instance; PrintConfigMetadata initializes only
                // what it needs.
                Application app = new Application();
                app.PrintConfigMetadata();

                return;
            }
            
            // Finally run as service
            Console.WriteLine("\r\nAdd command line argument '-c' to run as console application");
            // Blocks until the service stops.
            ServiceBase.Run(new ServiceBase[] { new IvrService() });
        }

        /// <summary>
        /// Ends the process with exitCode through Environment.Exit, so it never returns to the
        /// caller.
        /// </summary>
        private static void PrintUsageAndExit(int exitCode)
        {
            string appName = Path.GetFileName(Assembly.GetExecutingAssembly().Location);

            Console.WriteLine("\r\nUsage: {0} [-c|--console] [-i|--install] [-u|--uninstall]", appName);
            Console.WriteLine("\nArguments:");
            Console.WriteLine("-c|--console\t\t: Run as console application.");
            Console.WriteLine("-i|--install\t\t: Install as Windows service.");
            Console.WriteLine("-u|--uninstall\t\t: Uninstall as Windows service.");
            Console.WriteLine("-h|--help\t\t: This help.");
            Console.WriteLine("\r\nAt least one argument is required.\r\n");

            Console.WriteLine("\nArguments:");
            Console.WriteLine("\r\nAt least one argument is required.\r\n");

            Environment.Exit(exitCode);
        }

        /// <summary>
        /// Also subscribed by IvrService.OnStart. Logs the message and stack trace, then throws the
        /// same exception from inside the handler.
        /// </summary>
        public static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;

            log.FatalException($"Unhandled exception error '{ex.Message}' at \n'{ex.StackTrace}'", ex);

            throw ex;
        }
    }
}
