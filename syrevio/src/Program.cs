/*
 * Configures the local machine from an administrator-only console run. It confirms the user holds
 * the Administrators role, opens a log, finds the host's first IPv4 address, writes it into a
 * profile template and registers that profile through an external command run under cmd. It then
 * stops two Windows services and starts them again in a fixed order. Every message goes through
 * display, which prints to the console and also logs once the writer exists; the helpers report
 * their own errors so Main keeps going.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Reflection;
using System.Security.Principal;
using System.Windows;
using System.Windows.Forms;
namespace syrevio
{
    class Program
    {

        /// <summary>
        /// Stays null until Main passes the administrator check, so messages shown before that go
        /// only to the console.
        /// </summary>
        static StreamWriter logFile;
       
        /// <summary>
        /// Called once per output line after BeginOutputReadLine; null and empty lines are skipped,
        /// including the null raised when the stream ends.
        /// </summary>
        private static void myProcess_OutputDataReceived(object sender, DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                Console.WriteLine(outLine.Data);
            }

        }
        /// <summary>
        /// Runs a command line through cmd /c and blocks until it exits, for example "AddProfile -f
        /// x.cfg" becomes the arguments "/c AddProfile -f x.cfg ".
        /// </summary>
        private static void run_process(string _exe_str)
        {
            string cmd_exe_ = "cmd";
            string args_exe_ = String.Format("/c {0} ", _exe_str);

            display("Run process : \"{0}\"", _exe_str);
            try
            {                
                System.Diagnostics.Process myProcess = new System.Diagnostics.Process();

                myProcess.StartInfo.UseShellExecute = false;
                // Redirecting standard output needs UseShellExecute false, set just above.
                myProcess.StartInfo.RedirectStandardOutput = true;                
                myProcess.StartInfo.FileName = cmd_exe_;
                myProcess.StartInfo.Arguments = args_exe_;
                myProcess.StartInfo.Verb = "Open";
                myProcess.StartInfo.CreateNoWindow = true;

                myProcess.EnableRaisingEvents = true;

                myProcess.OutputDataReceived += new DataReceivedEventHandler(myProcess_OutputDataReceived);

                myProcess.Start();
                // Asynchronous reading can only begin after Start; the parameterless WaitForExit
                // also waits for the redirected output to be fully delivered.
                myProcess.BeginOutputReadLine();               
                myProcess.WaitForExit(); 

            }
            catch (Exception e)
            {
                display("An error occurred trying to run  \"{0}\"", e.Message);                
            }
 
         }
        /// <summary>
        /// Starts the service unless it is already Running, then waits up to one minute for
        /// Running. A failed Start is only reported, and the wait still runs. Reading Status before
        /// the first try is unguarded, so an error there reaches Main's handler and skips the
        /// remaining steps.
        /// </summary>
        private static void waitForStartService(string serviceName)
        {
            
            ServiceController serviceController = new ServiceController(serviceName); 
            display("\nTry to Start Service  \"{0}\" .", serviceName);
            display("service \"{0}\" current status is {1}.", serviceName,serviceController.Status.ToString());
            
            if (!serviceController.Status.Equals(ServiceControllerStatus.Running))
            {
                try
                {
                    serviceController.Start();                    
                }
                catch (Exception e)
                {
                    display("\nException {0}\n", e.Message);
                }
            }

            try
            {
                display("\nWait for service  \"{0}\" running ...", serviceName);
                // TimeSpan(0, 1, 0) is one minute; on timeout WaitForStatus throws, and the catch
                // below turns that into a message.
                serviceController.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 1, 0));                
            }
            catch (Exception ex)
            {
                display("Could not start the \"{0}\" service .", serviceName);
                display(ex.Message);
            }
            display("The \"{0}\" service status is now set to {1}.", serviceName, serviceController.Status.ToString());

        }


        /// <summary>
        /// Same pattern as waitForStartService, aiming for Stopped instead of Running, with the
        /// same one-minute limit and the same unguarded first Status read.
        /// </summary>
        private static void waitForStopService(string serviceName)
        {

            display("\nTry to Stop service \"{0}\"...", serviceName);
            ServiceController serviceController = new ServiceController(serviceName);
            display("service \"{0}\" current status  {1}.", serviceName, serviceController.Status.ToString());

            if (!serviceController.Status.Equals(ServiceControllerStatus.Stopped)) 
            {
                try
                {
                    serviceController.Stop();                    
                }
                catch (Exception e)
                {
                    display("\nException {0}\n", e.Message);
                }
            }
            try
            {
                display("\nWait for service \"{0}\" stoped ...", serviceName);
                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 1, 0));
            }
            catch (Exception ex)
            {
                display("Could not stop the \"{0}\" service.", serviceName);
                display(ex.Message);
            }
            display("The \"{0}\" service status is now set to {1}.", serviceName, serviceController.Status.ToString());
        }
        
        /// <summary>
        /// True only when the current Windows identity is in the built-in Administrators role; any
        /// exception gives false.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            bool isAdmin;
            try
            {
                //get the currently logged in user
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                isAdmin = false;
            }
            return isAdmin;
        }


        /// <summary>
        /// Formats with String.Format, writes to the console, then appends a timestamped copy to
        /// the log. Flushing after each line keeps the file current if the run ends early.
        /// </summary>
        private static void display(string format, params object[] list)
        {
            
            string line = String.Format(format, list);

            Console.WriteLine(line);
            if (logFile != null)
            {
                logFile.WriteLine("{0}  {1}",DateTime.Now.ToString("hh:mm:ss dd/MM/yy"), line);
                logFile.Flush();
            }
        }


        static void Main(string[] args)
        {
            try
            {
                // The later relative paths (log, template, generated cfg) resolve against the
                // executable's folder because of this.
                string exePath = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);
                Directory.SetCurrentDirectory(exePath);

                //Check is Administrator
                if (IsUserAdministrator())
                {
                   display("cureent user is Administrator ");
                
                }
                else
                {
                    display("ERROR : cureent user is not local machine Administrator ");
                    display("      : Please login to local machine Administrator to run this program");
                    MessageBox.Show("Cureent user is not local machine Administrator\nPlease login as local machine Administrator to run this program", "Error");
                    // Returns before the log writer is created, so this refusal is never written
                    // to the file.
                    return;
                }
                
                 // Creates or overwrites the log in the executable's folder on each run.
                 logFile = new StreamWriter("syrevio_log.txt");

                string host = Dns.GetHostName();
                display("Host Name = {0} \n", host);

                int ip_count = Dns.GetHostEntry(host).AddressList.Length;
                // With several addresses, each is listed numbered from 1, then the run pauses 3
                // seconds so the warning can be read.
                if (ip_count > 1)
                {
                    display("\n*****  WARNING **** ");
                    display("Detect more then one IP \n");
                    for (int i = 0; i < ip_count; i++)
                    {
                        display("\t{0} \t{1}", i + 1, Dns.GetHostEntry(host).AddressList[i].ToString());
                    }
                    display("\n\n");
                    Thread.Sleep(3000);

                }
                
                // Takes the first IPv4 entry in the order the resolver returns; IPv6 entries are
                // skipped.
                IPAddress address = Dns.GetHostEntry(Dns.GetHostName()).AddressList.FirstOrDefault(ip => ip.AddressFamily == AddressFamily.InterNetwork);
                string IP = address.ToString();
                display("Get IP Address {0}", IP);

                waitForStartService("BladeWare");
                //Read FILE and change "$IP" to real "IP"

                // Add profile
                string file_data = File.ReadAllText("sip_rsm_profile.txt ");
                // Replaces every "$IP" in the template, not just the first.
                string profile_data = file_data.Replace("$IP", IP);
                File.WriteAllText("sip_rsm_profile_cti2.cfg", profile_data);
                run_process(@"AddProfile -f  sip_rsm_profile_cti2.cfg sip_profile config");
                
                //restart services
                display("\nRestart services .\n");
                // Both services are stopped before either is started, and the first service starts
                // again before the second.
                waitForStopService("BladeWare");
                waitForStopService("Fax_Receiver");
                waitForStartService("BladeWare");
                waitForStartService("Fax_Receiver");

            }
            catch (Exception e1)
            {
               // Catches anything thrown from the steps above, then falls through to the closing
               // message.
               display("\n****ERROR*****\n\nExption {0}\n",e1.Message);
               
            }
            
            display("\nFinish ....");
            // The 15-second pause keeps the console output visible before the log is closed and
            // the process ends.
            Thread.Sleep(15000);
            if (logFile != null)
            {
                logFile.Close();
            }

        }
      
    }
}
