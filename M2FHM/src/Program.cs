/*
 * Entry point that installs or uninstalls the assembly as a Windows service, runs the M2FHM
 * service in a console, or hands it to the service control manager. Arguments only set flags, and
 * passing both install and uninstall is rejected. Otherwise install, uninstall, console and
 * service mode are checked in that order, so -c -i only installs.
 */
using System;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

using System.Linq;

using NLog;


namespace M2FHM
{
	static class Program
	{
		private static NLog.Logger log;
		static void Main(string[] args)
		{
			//log
			try
			{
				log = NLog.LogManager.GetCurrentClassLogger();
			}
			catch (Exception ex)
			{
				log.Info("Error: '{0}', Inner error : {1}", ex.Message, ex.InnerException);
				return;
		}

			bool runConsole = false;
			bool install = false;
			bool uninstall = false;
			// Each argument has a short and a long form; anything else is reported as invalid.
			foreach (var arg in args)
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

			if (install && uninstall)
			{
				log.Info("Error: install and uninstall are mutually exclusive");
				PrintUsageAndExit(-2);
				return;
			}

			if (install)
			{
				// InstallHelper installs the service from this assembly's own path; unlike
				// uninstall, an exception here is not caught.
				ManagedInstallerClass.InstallHelper(new string[] { Assembly.GetExecutingAssembly().Location });
			}
			else if (uninstall)
			{
				try
				{
					ManagedInstallerClass.InstallHelper(new string[] { "/u", Assembly.GetExecutingAssembly().Location });
				}
				catch (System.Exception ex)
				{
					log.Info("Failed to uninstall service: '{0}'", ex.Message);
				}
			}
			else if (runConsole)
			{
				log.Info("Running as console application. Press 'q' to stop");
				// Console mode starts the service through debugService and keeps the process alive
				// until a q is read from standard input.
				M2FHM m2fhm = new M2FHM();
				m2fhm.debugService();

				while (Console.Read() != 'q');
			}
			else
			{
				log.Info("Start service running definition.");

				log.Info("Start array services running initialization.");
				ServiceBase[] ServicesToRun = new ServiceBase[] { new M2FHM() };

				log.Info("Start service to run: {0}", ServicesToRun.First().ServiceName);

				try
				{
					// ServiceBase.Run blocks until the service stops, so the finish line is logged
					// at shutdown.
					ServiceBase.Run(ServicesToRun);

					log.Info("Finished service to run: {0}", ServicesToRun.First().ServiceName);
				}
				catch (Exception ex)
				{
					log.Fatal(
						"Failed to run service base. Error: {0}. Innere error: {1}.",
						ex.Message, ex.InnerException);
				}
			}
			
		}

		static void PrintUsageAndExit(int code)
		{
			log.Info("PrintUsageAndExit: " + code);
		}
	}
}
