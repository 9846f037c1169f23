/*
 * Console entry point that picks the log server base URL and the local UDP port from the arguments
 * and runs a Logger with them. No arguments use the local defaults, and two arguments give host
 * and port. A single -h prints help and then uses the defaults; any other argument count prints
 * usage and exits. Logger.Run blocks on its own task while the main thread waits in Loop for 'q',
 * after which Logger.Clean unsubscribes and releases the timers and socket.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading.Tasks;

namespace IvrLogMonitor
{
    class Program
    {
        const string _versionTitle = "Ver. 1.01";

        // Deployed instances of IvrLogServer:  ---- (Set before deployment) ----
        const string _publisherHost = "http://203.0.113.10:8888/";
        const string _publisherHostDefault = "http://localhost:8888/"; // local host
        const int _udpPortDefault = 11001;

        /// <summary>
        /// File name of the running executable, shown in the usage lines.
        /// </summary>
        static string thismodulefilenamestr = Path.GetFileName
                                  (Process.GetCurrentProcess().MainModule.FileName);

        static void Main(string[] args)
        {
            Console.WriteLine("IVR Log Monitor running {0}", _versionTitle);
            
            if(args.Length == 0)
            {
                // copy paste default          
                var  logger = new Logger(_publisherHostDefault, _udpPortDefault);
                
                // Run blocks until the hourly prompt is declined, so it gets its own task while
                // the main thread stays in Loop.
                Task.Factory.StartNew(() => { logger.Run(); });
                
                Loop(logger);
                            
                return;
            }

            if(args.Length == 2)
            {
                string publisherHost = args[ 0 ];
                string udpPort = args[ 1 ];
                
                Console.WriteLine( "Log_Server_Host:  {0}\n",  publisherHost);
                Console.WriteLine("UDP_Local_Port :  {0}\n",  udpPort);

                // The port must be decimal digits within int range; otherwise Convert.ToInt32
                // throws, and since nothing here catches it, the program ends.
                var logger = new Logger(publisherHost, Convert.ToInt32(udpPort, 10));

                Task.Factory.StartNew(() => { logger.Run(); });

                Loop(logger);

                return;
            }
            
            // The comparison ignores case, so -H also shows help; any other single argument falls
            // through to the usage text and exit.
            if(args.Length == 1 && args[0].Equals("-h", StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine("---------------------------------------------------------------------------");
                Console.WriteLine("                   Welcome the Log Monitor ({0})", _versionTitle);
                Console.WriteLine("---------------------------------------------------------------------------");
                Console.WriteLine("Log Monitor registers itself as a target at IVR Log Server.");
                Console.WriteLine("Log Server will send the UDP messages to specified UDP local port.");
                Console.WriteLine("Log Monitor types the messages and renews the registration every 4 minutes.");
                Console.WriteLine("After 60 minutes of logging you will asked, do you want to continue.");
                Console.WriteLine("---------------------------------------------------------------------------\n");

                TypeUsageExample();

                Console.Write("Press any key to continue with defauilt parameters...");
                Console.ReadKey();
                
                // copy paste default          
                var  logger = new Logger(_publisherHostDefault, _udpPortDefault);
                
                Task.Factory.StartNew(() => { logger.Run(); });
                
                Loop(logger);
                            
                return;
            }

            TypeUsageExample();

            Console.Write("Press any key to exit...");
            Console.ReadKey();
        }
       
        /// <summary>
        /// Only a lowercase 'q' ends the wait, because KeyChar is compared exactly; ReadKey(true)
        /// keeps the pressed keys from echoing.
        /// </summary>
        static void Loop(Logger logger)
        {
            ConsoleKeyInfo keyInfo;

            do
            {
                Console.WriteLine("Press 'q' to stop application");

                keyInfo = Console.ReadKey(true);

            } while (keyInfo.KeyChar != 'q');

            // Clean takes Logger's lock, so it cannot overlap the Clean that Run performs after
            // the prompt is declined.
            logger.Clean();

            Console.WriteLine("Press any key to exit from application");
            
            // Wait for any key
            Console.ReadKey();
        }
 
        static void TypeUsageExample()
        {
            Console.WriteLine("Usage 1:  {0}  -h\n",
                              thismodulefilenamestr);

            Console.WriteLine("Usage 2:  {0}  {1}  {2}\n",
                              thismodulefilenamestr, "Log_Server_Host", "UDP_Local_Port");

            // The example line shows the deployment host constant with the default port. The
            // Default line below shows the local settings that are actually used when no arguments
            // are given.
            Console.WriteLine("Example:  {0}  {1}  {2}\n",
                              thismodulefilenamestr, _publisherHost, _udpPortDefault);

            Console.WriteLine("Usage 3:  {0}\n",
                              thismodulefilenamestr);

            Console.WriteLine("Default:  {0}  {1}\n", 
                              _publisherHostDefault, _udpPortDefault);
        }
    }
}
