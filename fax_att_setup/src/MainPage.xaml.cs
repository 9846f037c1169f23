/*
 * Drives a setup page that checks rights and choices, then installs a set of packages on a
 * BackgroundWorker while streaming progress to the run page. Hyperlink_Click validates admin
 * rights, the chosen options and domain membership, then starts the worker. bakWork_DoWork always
 * runs install_core, then install_fax and install_att depending on the check boxes. Each package
 * passes through install_software, which either launches it through cmd or prints an "already
 * installed" warning. Worker code touches controls and the MyData singleton only through
 * Dispatcher.Invoke. The completion handler posts restart and follow-up links, and the version
 * file is written only if some process actually ran.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using fax_att_setup;
using System.Management.Automation.Runspaces;
using System.Management.Automation;
using Microsoft.Win32;
using System.IO;
using System.Collections.ObjectModel;

namespace fax_att_setup
{
    /// <summary>
    /// Interaction logic for MainPage.xaml
    /// </summary>
    public partial class MainPage : Page
    {
        /// <summary>
        /// Step counter shown as "(n/m)" by the one-argument busy_message. Each install routine
        /// sets _total_step and resets _cur_step to 1 before its first step, and busy_message
        /// advances _cur_step after printing.
        /// </summary>
        private int _cur_step;
        private int _total_step;
        /// <summary>
        /// Cleared at the start of bakWork_DoWork and set by run_process once a launched process
        /// exits. It therefore records whether anything ran at all; if every package is skipped it
        /// stays false and updateVersionFile is not called.
        /// </summary>
        private bool _runFlag;
        
        /// <summary>
        /// Tests the current Windows identity for the built-in Administrators role. Any exception
        /// while getting the identity or checking the role gives false instead of propagating.
        /// </summary>
        public static bool IsUserAdministrator()
        {
            //bool value to hold our return value
            bool isAdmin;
            try
            {
                //get the currently logged in user
                 WindowsIdentity user = WindowsIdentity.GetCurrent();
                
                 WindowsPrincipal principal = new WindowsPrincipal(user);
                 isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);

            }
            catch (UnauthorizedAccessException )
            {
                isAdmin = false;
            }
            catch (Exception )
            {
                isAdmin = false;
            }
            return isAdmin;
        }

        /// <summary>
        /// One worker per page; Hyperlink_Click attaches both handlers and calls RunWorkerAsync.
        /// </summary>
        private BackgroundWorker bakWork = new BackgroundWorker();
        
        /// <summary>
        /// Binds the page to the MyData singleton so bound text such as the busy message follows
        /// what the worker sets, then logs the start time and admin status. For a non-admin user it
        /// shows an error box and leaves the constructor, but the page is still built;
        /// Hyperlink_Click checks rights again before any work starts.
        /// </summary>
        public MainPage()
        {
            InitializeComponent();
            this.DataContext = MyData.getInstance();

            try
            {
                write_log("Setup Start\n");
                // "hh" is the 12-hour clock with no AM/PM marker, so 14:05 is logged as 02:05.
                write_log(DateTime.Now.ToString("dd-MM-yyyy hh:mm"));
                if (IsUserAdministrator())
                {
                    write_log("\nCurreny windows user is administrator");
                }
                else
                {
                    MessageBox.Show("ERROR: Curreny windows user is not local administrator\nPlease run this program after login as local machine administrator", "Fax Att Setup - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }
            }
            catch (Exception ex)
            {
                
                write_log(String.Format("exption on main {0} \n",ex.Message));
            }
        }

        /// <summary>
        /// Runs a command line as "cmd /c &lt;command&gt; " with the working directory set to the
        /// folder myUtils.get_data_dir_path returns for baseDir, blocking the worker until the
        /// process exits. For example, "setup.exe /Silent" becomes arguments "/c setup.exe /Silent
        /// ". Only stdout is redirected and relayed line by line. A statusMsg of false logs the
        /// command instead of showing it. A start failure is shown in red and leaves _runFlag as it
        /// was.
        /// </summary>
        private void run_process(string _exe_str,string baseDir, bool statusMsg = true)
        {
            string _app_name = "cmd";
            string _args = string.Format("/c {0} ", _exe_str);
            if (statusMsg)
            {
                add_status_message(string.Format("Running process : \"{0}\"", _exe_str), "Black", 14);
            }
            else
            {
                write_log(string.Format("Running process : \"{0}\"", _exe_str));
            }
            try
            {
                string _exe_path = myUtils.get_data_dir_path(baseDir);
                // SetCurrentDirectory changes the working directory of the whole setup process;
                // the child inherits it, so relative names in the command resolve against the
                // package folder.
                System.IO.Directory.SetCurrentDirectory(_exe_path);
                Process myProcess = new Process();
                // Redirecting output requires UseShellExecute to be false.
                myProcess.StartInfo.UseShellExecute = false;
                myProcess.StartInfo.RedirectStandardOutput = true;
                myProcess.StartInfo.FileName = _app_name;
                myProcess.StartInfo.Arguments = _args;
                myProcess.StartInfo.Verb = "Open";
                myProcess.StartInfo.CreateNoWindow = true;
                myProcess.EnableRaisingEvents = true;
                // The handler is attached before Start so no early line is missed; it is raised on
                // a thread-pool thread, not the UI thread.
                myProcess.OutputDataReceived += new DataReceivedEventHandler(myProcess_OutputDataReceived);
                
                myProcess.Start();
               
                // BeginOutputReadLine is only valid after Start. The parameterless WaitForExit
                // also waits until the redirected output reaches end of stream, so every line is
                // posted before run_process returns.
                myProcess.BeginOutputReadLine();
                myProcess.WaitForExit();
                _runFlag = true;
            }
            catch (Exception e)
            {
                add_status_message(string.Format("An error occurred trying to run  \"{0}\"", e.Message), "Red", 14);
            }
        }
        
        /// <summary>
        /// Handles one stdout line at a time. A null Data marks end of stream and empty lines are
        /// dropped; everything else goes to the run page in black, size 14, and to the log.
        /// </summary>
        void myProcess_OutputDataReceived(object sender, DataReceivedEventArgs outLine)
        {
            if (!String.IsNullOrEmpty(outLine.Data))
            {
                add_status_message(outLine.Data, "Black", 14);
            }
        }

        private void add_link_message(string text1,string linkClick ,string text2,string target,string toolTip)
        {
            // Synchronous Invoke keeps links and status lines on the run page in the same order as
            // the calls from the worker.
            this.Dispatcher.Invoke(new Action(() =>
            {
                MainWindow.getInstance().GetRunPage().Add_link(text1, linkClick, text2, target, toolTip);
                
            }));
        }

        /// <summary>
        /// Adds a line to the run page on the UI thread, then writes the same text to the log. The
        /// color is a name string, and y1 and y2 pass straight to addMessage; section headings use
        /// 10, 0.
        /// </summary>
        private void add_status_message(string msg, string color = "Blue", int size = 16, int y1 = 0, int y2 = 0)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                MainWindow.getInstance().GetRunPage().addMessage(msg, color, size, y1, y2);
            }));
            write_log(msg);
        }

        /// <summary>
        /// Runs after bakWork_DoWork returns. It reads installFax again to decide whether to add
        /// the service-logon and configuration hints, then always adds the restart link and the
        /// finish line. isBusy is cleared last, so the busy indicator stays up until every closing
        /// message is posted.
        /// </summary>
        private void bakWork_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bool _installfax = true;
            this.Dispatcher.Invoke(new Action(() =>
            {
                _installfax = installFax.IsChecked.Value;
            }));

            // add status finish message
            add_status_message("In order to finalize the installation please restart the computer", "Blue", 18, 10, 0);
            if (_installfax)
            {
                add_status_message("For Windows 2016/2019 need to set DcStart service Log On password manualy - open DcStart service go to Log On tab and set the password of the user you created for the fax application via the wizard. (follow the Installation Guide instructions for more detailes)", "Green", 16);
                // Each target key ("services", "neevia", "restart") is handed to the run page's
                // Add_link, which decides what the link opens.
                add_link_message("Click ", "here", " to open Services", "services", "Open Services");
                add_status_message("Recommended: Configure Neevia before restarting (follow the Installation Guide instructions)", "Green", 16);
                add_link_message("Click ", "here", " to open Neevia", "neevia", "Open Neevia");
            }

            add_link_message("Click ", "here", " to exit and restart the computer", "restart", "Exit and restart the computer");
            
            add_status_message("** FINISH **", "Green", 20);
            write_log(DateTime.Now.ToString("dd-MM-yyyy hh:mm"));
            this.Dispatcher.Invoke(new Action(() =>
            {
                MyData.getInstance().isBusy = false;
            }));
        }
        
        /// <summary>
        /// Appends a newline to every entry, so a message that already ends in "\n" leaves a blank
        /// line in the log.
        /// </summary>
        private void write_log(string msg)
        {
            myUtils.write_log(msg + "\n");
        }
        
	private void printWarnInstal(string app_name)
        {
             add_status_message(String.Format("{0} already installed",app_name), "Red", 16);
             add_status_message("Note : To reinstall application run this setup with -ReInstall", "Gray", 12);
        }

        /// <summary>
        /// Returns true, meaning install, when reinstall mode is on or appID is not registered.
        /// Otherwise the registered version is compared with the product version of the bundled
        /// file using myUtils.IsNewVersionStr(installed, file), and that result is returned.
        /// Example: reinstall off and appID absent gives true without reading the file.
        /// </summary>
        private bool check_if_need_to_run(String appID,String display_name ,String exeName, String suffix, String baseDir)
        {
            if (MainWindow.getInstance().isReInstallMode)
            {
                return true;
            }
            string _installed_version = "";
            // The registered version is returned through the ref argument; it stays "" if nothing
            // is found.
            bool _installed = myUtils.IsApplictionIDInstalled(appID, ref _installed_version);
            write_log(string.Format("IsApplictionInstalled : {0}  return : {1}", display_name , _installed ) );
            if (_installed)
            {
                string _fullName = myUtils.get_file_name(exeName,suffix, baseDir);
                string _filke_version = myUtils.GetFileProductVersion(_fullName, baseDir);
                write_log(string.Format("App compare {0} installed : {1}  File : {2}", display_name, _installed_version, _filke_version));
                return myUtils.IsNewVersionStr(_installed_version, _filke_version);
            }
            return true;
        }

        /// <summary>
        /// Resolves the package file for exeName and suffix under baseDir and runs it with paramStr
        /// when check_if_need_to_run allows; otherwise it prints the already-installed warning and
        /// the -ReInstall hint.
        /// </summary>
        private void install_software(String appID, String display_name, String exeName, String suffix, String paramStr, String baseDir)
        {
            
            write_log(String.Format("install_software {0} file {1} {2} ", display_name , exeName , suffix));
            
            
            bool _need_install = check_if_need_to_run(appID, display_name, exeName, suffix, baseDir);
            if (_need_install)
            {
                // Example: exeName "f_2_m_setup", suffix ".exe" and paramStr "/Silent" give "<name
                // from get_file_name> /Silent".
                String _cmd = String.Format(@"{0} {1}", myUtils.get_file_name(exeName, suffix, baseDir), paramStr);
                run_process(_cmd, baseDir);
            }
            else
            {
                printWarnInstal(display_name);
            }
        }

        /// <summary>
        /// Installs the two core packages. Any exception is caught here, so a core failure still
        /// lets the fax and IVR sections run.
        /// </summary>
        private void install_core()
        {
            try
            {
                add_status_message("Installing Core", "Blue", 30);
                _cur_step = 1;
                // With _total_step 2, the two steps show "(1/2)" and "(2/2)".
                _total_step = 2;
                busy_message("Installing Infrastructure services");
                install_software(Properties.Settings.Default.APP_ID_core_infrastructure, "Applications Infrastructure services", "DRARIVIA_APP_infrastructure_setup", ".exe", "/Silent","core");
                busy_message("Installing  Web Admin");
                install_software(Properties.Settings.Default.APP_ID_core_web, "Application Web Admin", "DRARIVIA_APP_web_admin_setup", ".exe", "/Silent", "core");
                add_status_message("Core installation completed", "Blue", 16);
            }
            catch (Exception e)
            {
                add_status_message(string.Format("An error occurred , install core  \"{0}\"", e.Message), "Red", 14);
            }
        }

        /// <summary>
        /// Copies version.enc from the executable's folder to C:\F2MAdmin, overwriting any existing
        /// copy. It reads the copy back as text into MyData.curInstallVerStr and creates the file
        /// named by the brand_file setting. A failure at any step skips the steps after it and is
        /// shown in red.
        /// </summary>
        private void updateVersionFile()
        {
            try
            {
                string _curPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                string _file_update = String.Format(@"{0}\version.enc", _curPath);
                System.IO.File.Copy(_file_update, "C:\\F2MAdmin\\version.enc", true);
                write_log("update version file ");
                if (File.Exists("C:\\F2MAdmin\\version.enc"))
                {
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        MyData.getInstance().curInstallVerStr = String.Format("Current installed version : {0}", File.ReadAllText("C:\\F2MAdmin\\version.enc"));
                    }));
                }
                write_log("create brande file " + Properties.Settings.Default.brand_file);
                File.Create(Properties.Settings.Default.brand_file);
            }
            catch (Exception e)
            {
                add_status_message(string.Format("An error occurred trying to update version file   \"{0}\"", e.Message), "Red", 14);
            }
        }

        /// <summary>
        /// Shows msg on the run page, sets the bound busy text with the current counter, then
        /// advances it. Example: _cur_step 1 and _total_step 9 show "X (1/9) Please Wait ", and
        /// _cur_step becomes 2.
        /// </summary>
        private void busy_message(string msg)
        {
            add_status_message(msg, "Blue", 16);
            string _msg = string.Format("{0} ({1}/{2}) Please Wait ", msg, _cur_step, _total_step);
            this.Dispatcher.Invoke(new Action(() =>
            {
                MyData.getInstance().busyMessage = _msg;
            }));
            write_log(string.Format("Busy Message : {0} ", _msg));
            _cur_step++;
        }
        /// <summary>
        /// Sets only the busy text and log with an explicit step and total; it neither posts to the
        /// run page nor touches _cur_step.
        /// </summary>
        private void busy_message(string msg, int step ,int total)
        {
            string _msg = string.Format("{0} ({1}/{2}) Please Wait ", msg, step, total);
            this.Dispatcher.Invoke(new Action(() =>
            {
                MyData.getInstance().busyMessage = _msg;
            }));
            write_log(string.Format("Busy Message : {0} ", _msg));
            
        }

        /// <summary>
        /// Installs nine fax packages, one busy step each, so the counter runs from 1/9 to 9/9. The
        /// service-account dialog comes between the eighth and ninth. An exception propagates to
        /// bakWork_DoWork, which stops the remaining fax steps but still runs the IVR section.
        /// </summary>
        private void install_fax()
        {
            add_status_message("Installing Fax Server", "Blue", 30,10,0);
            _total_step = 9;
            _cur_step = 1;
            busy_message("Installing Solvolia");
            install_software(Properties.Settings.Default.APP_ID_fax_solvolia, "Fax Solvolia Wrapper", "drarivia_solvolia_setup", ".exe", "/Silent", "Fax");
            busy_message("Installing Neevia");
            install_software(Properties.Settings.Default.APP_ID_fax_neevia, "Fax Neevia Wrapper", "drarivia_neevia_Setup", ".exe", "/Silent", "Fax");
            
            busy_message("Installing hMail Server");
            install_software(Properties.Settings.Default.APP_ID_fax_hmail, "Fax hMail Wrapper", "drarivia_hMail_Setup", ".exe", "/Silent", "Fax");
            
            busy_message("Installing Fax License");
            install_software(Properties.Settings.Default.APP_ID_fax_licens, "Drarivia Fax license", "drarivia_fax_license_Setup", ".exe", "/Silent", "Fax");
            
            busy_message("Installing Fax To Mail");
            
            install_software(Properties.Settings.Default.APP_ID_Fax_to_mail, "Fax 2 Mail Version", "f_2_m_setup", ".exe", "/Silent", "Fax");
            busy_message("Installing Fax To Mail WatchDog");
            
            install_software(Properties.Settings.Default.APP_ID_fax2mail_WD, "Fax 2 Mail WatchDog", "f_2_m_w_setup", ".exe", "/Silent", "Fax");
            
            
            busy_message("Installing Mail To Fax");
            install_software(Properties.Settings.Default.APP_ID_mail_to_fax, "Mail To Fax", "m_2_f_setup", ".exe", "/Silent", "Fax");
            
            busy_message("Installing Fax Server");
            install_software(Properties.Settings.Default.APP_ID_FAX_server, "Application Fax", "DRARIVIA_APP_fax_server_setup", ".exe", "/Silent", "Fax");
            
            Set_Windows_user_service();

            busy_message("Install Fax Ovoc Agents ");
            install_software(Properties.Settings.Default.APP_ID_FAX_OVOC, "Fax OVOC", "drarivia_fax_ovoc_Setup", ".exe", "/Silent", "Fax");

            add_status_message("Fax Server installation completed", "Blue", 16);
        }
        /// <summary>
        /// Shows the modal new_win_user dialog on the UI thread; the synchronous Invoke keeps the
        /// worker waiting until it closes. If the dialog reports success, the four services
        /// DcStart, F2M, F2MW and Fax_Receiver get the entered account and password through
        /// ServiceInstaller.changeServiceLogon. Otherwise nothing changes and a red note is shown.
        /// </summary>
        private void Set_Windows_user_service()
        {
            add_status_message("Create Windows User for Fax Services" , "Black", 16);

            new_win_user winUser = null;
            this.Dispatcher.Invoke(new Action(() =>
            {
                winUser = new new_win_user();
                winUser.ShowDialog();
            }));

            if (winUser.success)
            {
                string _domain_name = winUser.m_domain;
                // An empty or null domain becomes ".", the Windows form for a local-machine
                // account; for example, user "svc" with no domain gives ".\svc".
                if (_domain_name == null || _domain_name == "")
                {
                    _domain_name = ".";
                }
                string _login = String.Format(@"{0}\{1}", _domain_name, winUser.m_userName);
                string _pwd = winUser.m_Password;
                add_status_message("Change logon detailed for service Neevia (DcStrat)" , "Blue", 16);
 
                // Any exception from changeServiceLogon propagates and ends install_fax before the
                // final package.
                ServiceInstaller.changeServiceLogon("DcStart",_login ,_pwd);

                add_status_message("Change logon detailed for service F2M ", "Blue", 16);
                ServiceInstaller.changeServiceLogon("F2M", _login, _pwd);

                add_status_message("Change logon detailed for service F2MW ", "Blue", 16);
                ServiceInstaller.changeServiceLogon("F2MW", _login, _pwd);
           
                add_status_message("Change logon detailed for service Fax_Reciver ", "Blue", 16);
                ServiceInstaller.changeServiceLogon("Fax_Receiver", _login, _pwd);

            }
            else
            {
                add_status_message("No Change user logon for fax services ", "Red", 16);
            }
        }

        /// <summary>
        /// Runs scriptText in a fresh PowerShell runspace with Out-String added to the pipeline, so
        /// the result is formatted table text rather than objects. Each result object is appended
        /// with a line break, and the combined text is returned.
        /// </summary>
        private string PowershellRunScript(string scriptText)
        {
            // configure run environment
            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();

            // create a pipeline and feed it the script text
            Pipeline pipeline = runspace.CreatePipeline();
            pipeline.Commands.AddScript(scriptText);

            // add an extra command to transform the script
            // output objects into nicely formatted strings
            pipeline.Commands.Add("Out-String");

            // execute the script
            Collection<PSObject> results = pipeline.Invoke();

            // close the runspace
            runspace.Close();

            StringBuilder stringBuilder = new StringBuilder();
            foreach (PSObject obj in results)
            {
                stringBuilder.AppendLine(obj.ToString());
            }

            return stringBuilder.ToString();
        }




        /// <summary>
        /// Installs the IVR packages in a fixed order. It reads the option buttons on the UI
        /// thread, handles an existing installation found by a fixed product code, and picks a
        /// prerequisite package. Unless isNoLync is chosen, it confirms a server product is
        /// present, then installs the license, the IVR variant and the monitoring agents.
        /// </summary>
        private void install_att()
        {
            // check if previous version of ucma is exist 
            add_status_message("Installing Auto Attendant IVR", "Blue", 30, 10, 0);
            bool lync2013 = false;
            bool NoLyncFlag = false;
            bool isSkypeFlag = false;
            bool isSkype2019Flag = false;
            this.Dispatcher.Invoke(new Action(() =>
            {
                lync2013 = isLync2013.IsChecked.Value;
                NoLyncFlag = isNoLync.IsChecked.Value;
                // isSkypeFlag is also true when isNoLync is checked, so the no-server option takes
                // the same prerequisite and IVR path as isSkype unless changed below.
                isSkypeFlag = (isSkype.IsChecked.Value) || (isNoLync.IsChecked.Value);
                isSkype2019Flag = isSkype2019.IsChecked.Value;
            }));
            String ucmaVersion = "";
            // Both lookups write into ucmaVersion, and its value is not read afterwards; only the
            // two booleans matter.
            bool UCMA_installed = myUtils.IsApplictionIDInstalled("{41D635FE-4F9D-47F7-8230-9B29D6D42D31}",ref ucmaVersion);
            bool UCMA_PRE_installed = myUtils.IsApplictionIDInstalled(Properties.Settings.Default.APP_ID_IVR_pre , ref ucmaVersion);
            // When the fixed-code product is present but the prerequisite package is not
            // registered, its uninstall string is run with "/passive" appended before the new
            // prerequisites are installed.
            if (UCMA_installed && (!UCMA_PRE_installed))
            {
                String unistallStr = myUtils.getAppIDUninstallString("{41D635FE-4F9D-47F7-8230-9B29D6D42D31}");
                busy_message("Üninstalled previous version of UCMA ");
                run_process(String.Format("{0} /passive", unistallStr),".");
            }
            else if (UCMA_installed)
            {
                // With both registered and isNoLync chosen, the flags switch to the 2013 path:
                // isSkypeFlag false, lync2013 true.
                if (NoLyncFlag)
                {
                    isSkypeFlag = false;
                    lync2013 = true;
                }
            }

            _total_step = 5;
            _cur_step = 1;
            string _row_str = "Prerequisites IVR lync 2013";
            string _row_exe = "drarivia_Prerequisites_ivr_2013";
            // Precedence is isSkype2019, then isSkypeFlag, then not lync2013 (the 2010 variant).
            // With none of these, the 2013 defaults set above stay.
            if (isSkype2019Flag)
            {
                _row_str = "Prerequisites IVR Skype 2019 ";
                _row_exe = "drarivia_Prerequisites_ivr_skype2019";
            }
            else if (isSkypeFlag)
            {
                _row_str = "Prerequisites IVR Skype 2015 ";
                _row_exe = "drarivia_Prerequisites_ivr_skype_Setup";
            }
            else if (!lync2013)
            {
                _row_str = "Prerequisites IVR lync 2010 ";
                _row_exe = "drarivia_Prerequisites_ivr_2010";
            }
            busy_message(_row_str);
            install_software(Properties.Settings.Default.APP_ID_IVR_pre, _row_str, _row_exe, ".exe", "/Silent", "IVR");
            busy_message("Install IVR License ");
            install_software(Properties.Settings.Default.APP_ID_IVR_License, "IVR licens", "drarivia_ivr_license", ".exe", "/Silent", "IVR");
            
            
            // check if lync version is right
            if (!NoLyncFlag)
            {
                String _lyncVer;
                if (isSkypeFlag || isSkype2019Flag)
                {
                    add_status_message("Detecting Skype for business  Version.....", "Blue", 14, 10, 0);
                    _lyncVer = GetSkypeInstallVersion();
                }
                else
                {
                    add_status_message("Detecting Lync Server Version.....", "Blue", 14, 10, 0);
                    _lyncVer = GetLyncInstallVersion();
                }
                
                add_status_message(_lyncVer, "Green", 14, 0, 0);
                // The detection text is an Out-String table, so a found product yields header
                // lines plus a version, far longer than three characters. Null or three characters
                // or fewer counts as not found.
                if (_lyncVer == null || _lyncVer.Length <= 3)
                {
                    String _typeStr;
                    if (isSkypeFlag || isSkype2019Flag)
                    {
                        _typeStr = "Skype for business";
                    }
                    else
                    {
                        _typeStr = "Lync Local Configuration Store";
                    }
                    
                    add_status_message(string.Format("The \"{0}\" Must be installed before installing the Auto Attendant IVR", _typeStr), "Red", 18);
                    add_status_message("Run the application with -ignore to ignore Prerequisites ", "Gray", 14);
                    // In ignore mode the user can answer Yes to go on. Any other answer, or ignore
                    // mode being off, leaves install_att before the IVR packages, while
                    // bakWork_DoWork still carries on.
                    if (MainWindow.getInstance().isIgnoreMode)
                    {
                        MessageBoxResult result = MessageBox.Show(String.Format("The \"{0}\"  Must be installed before installing the Auto Attendant IVR\n\nDo you want to continue anyway ?", _typeStr), "Warning", System.Windows.MessageBoxButton.YesNo
                                                                , MessageBoxImage.Warning);
                        if (result != MessageBoxResult.Yes)
                        {
                            return;
                        }
                    }
                    else
                    {
			return;
                    }


                }
            }

            busy_message("Install IVR  ");
            // All four variants register under the same APP_ID_IVR and differ only in the file
            // name prefix. They pass an empty parameter string, so these installers run without
            // "/Silent".
            if (isSkype2019Flag)
            {
                install_software(Properties.Settings.Default.APP_ID_IVR , "Install IVR ", "IVR-Skype4B19", ".exe", "","IVR");
            }
            else if (isSkypeFlag)
            {
                install_software(Properties.Settings.Default.APP_ID_IVR, "Install IVR ", "IVR-Skype4B15", ".exe", "","IVR");
            }
            else if (lync2013)
            {
                install_software(Properties.Settings.Default.APP_ID_IVR, "Install IVR ", "IVR-Lync2013-", ".exe","","IVR");
            }
            else
            {
                install_software(Properties.Settings.Default.APP_ID_IVR, "Install IVR ", "IVR-Lync2010-", ".exe", "", "IVR");
            }

            busy_message("Install IVR Ovoc Agents ");
            install_software(Properties.Settings.Default.APP_ID_IVR_OVOC, "IVR OVOC", "drarivia_ivr_ovoc_Setup", ".exe", "/Silent", "IVR");
            add_status_message("Auto Attendant IVR installation completed", "Blue", 16);

        }
        
        /// <summary>
        /// Lists the products through WMI win32_product in PowerShell, keeping names that match the
        /// core-components pattern, and returns the formatted Version table text, not a bare
        /// version. buildVersion starts empty, so the query always runs. The dashes in the script
        /// are en dashes, which PowerShell's parser accepts as hyphens.
        /// </summary>
        private string GetSkypeInstallVersion()
        {

            string buildVersion ="";
            if (buildVersion == null || buildVersion.Length < 3) {
                buildVersion =  PowershellRunScript("Get-WmiObject –query 'select * from win32_product' | where {$_.name –like \"Skype for Business Server*, Core Components\"} | ft Version –AutoSize");
            }
            return buildVersion;
        }

        /// <summary>
        /// Queries by product name pattern first. If that yields fewer than three characters, it
        /// queries again by a fixed IdentifyingNumber and returns whichever text it ends with.
        /// </summary>
        private string GetLyncInstallVersion()
        {
            String buildVersion = "";
            buildVersion = PowershellRunScript("Get-WmiObject –query 'select * from win32_product' | where {$_.name –like \"Microsoft Lync Server*, Core Components\"} | ft Version –AutoSize");
            if (buildVersion == null || buildVersion.Length < 3)
            {
                buildVersion = PowershellRunScript("Get-WmiObject –query 'select * from win32_product' | where {$_.IdentifyingNumber –like \"{8901ADFC-435C-4E37-9045-9E2E7A613285}\"} | ft Version –AutoSize");
            }
            return buildVersion;
        }

        /// <summary>
        /// Runs on a thread-pool thread. It marks the page busy, clears _runFlag and always runs
        /// install_core, then reads both check boxes on the UI thread. The fax and IVR sections sit
        /// in separate try blocks, so an exception in one is shown in red without skipping the
        /// other. The version file is updated only if some process ran.
        /// </summary>
        private void bakWork_DoWork(object sender, DoWorkEventArgs e)
        {
            this.Dispatcher.Invoke(new Action(() =>
            {
                MyData.getInstance().isBusy = true;
            }));
            _runFlag = false;
            install_core();

            bool _installfax = false;
            bool _installAtt = false;
            this.Dispatcher.Invoke(new Action(() =>
            {
                _installfax = installFax.IsChecked.Value;
                _installAtt = installAtt.IsChecked.Value;
            }));

            try
            {
                if (_installfax)
                {
                    install_fax();
                }
            }
            catch (Exception inner_e)
            {
                add_status_message("install Fax error : "+ inner_e.Message, "Red", 18);
            }

            try
            {
                if (_installAtt)
                {
                    install_att();
                }
            }
            catch (Exception innner_e3)
            {
                add_status_message("install IVR error : " + innner_e3.Message, "Red", 18);
            }

            if (_runFlag)
            {
                updateVersionFile();
            }
        }

        private void Hyperlink_Click_viewStatus(object sender, RoutedEventArgs e)
        {
            MainWindow.getInstance().GotoStatusPage();
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Checks in order: admin rights, at least one of installFax or installAtt, and domain
            // membership. The domain check applies only when installing the IVR without the
            // isNoLync option. Each failure shows an error box and returns before the worker
            // starts.
            if (!myUtils.IsAdministrator())
            {
                MessageBox.Show("You must have Administrator privilege to run this setup", "Fax Auto Attendant IVR Setup - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if ((!installFax.IsChecked.Value) && (!installAtt.IsChecked.Value))
            {
                MessageBox.Show("Please select at least one application to install ", "Fax Auto Attendant IVR Setup - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (installAtt.IsChecked.Value && (!isNoLync.IsChecked.Value) && (!myUtils.CheckAdding2Domain()))
            {
                MessageBox.Show("To install the Auto Attendant You must add the computer to a domain ", "Fax Auto Attendant IVR Setup - Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // Switches to the run page before starting, so the worker's first messages already
            // have a page to land on.
            MainWindow.getInstance().GotoRunPage();

            bakWork.DoWork += new System.ComponentModel.DoWorkEventHandler(bakWork_DoWork);
            bakWork.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(bakWork_RunWorkerCompleted);
            // RunWorkerAsync throws InvalidOperationException if the worker is still busy.
            bakWork.RunWorkerAsync();
            
        }
    }
}
