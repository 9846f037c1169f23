using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml.Linq;
using NLog;
using F2MHelper;
namespace F2MWatchDog
{
    /// <summary>
    /// Define Fax call test plus logic, all test folders, create XML file and copy test files to the exe folder.
    /// </summary>
    public class TestFolders
    {
        #region XML and TIF templates
        //All Fax test file names will start with this value.
        protected string startWith;
        //Fax test file name.
        protected string tifFileName;
        //Callednum XML file name.
        protected string xmlFileName;
        public bool TifTemplateExist { get; protected set; }
        public bool XmlTemplateExist { get; protected set; }
        protected long FileSize { get; set; }
        //TIF and XML template file path from watchdog executable.
        public string TifTemplateFilePath { get; protected set; }
        public string XmlTemplateFilePath { get; protected set; }
        #endregion

        #region work folders
        protected string _successFolder;
        protected string _failedFolder;
        protected string _sendFolder;
        protected string _testFolder;
        #endregion

        #region work test files in the folders
        //OK
        protected string tifOkFilePath;
        //Fail
        protected string tifFailedFilePath;
        protected string xmlOkFilePath;
        protected string xmlFailedFilePath;
        //Fax Sender
        protected string tifSendFilePath;
        protected string xmlSendFilePath;
        //Tmp
        protected string tifTmpFilePath;
        protected string xmlTmpFilePath;
        protected string destinationip;

        #endregion

        #region Singelton
        // Declared before _instance: static fields start in this order, and Init logs.
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        protected static readonly TestFolders _instance = new TestFolders();
        private TestFolders() { Init(); }

        public static TestFolders Instance { get { return TestFolders._instance; } }

        public string Solvolia_test_call_sip_rsm_profile_cti2_file_cfg { get; protected set; }

        private void Init()
        {
            logger.Trace("Start to initialize the TestFolders instance");
            Configurations config = Configurations.Instance;

            FileSize = config.GetInt(ConfigRequiredNames.TEST_IMAGE_SIZE);
            _successFolder = config.GetString(ConfigRequiredNames.SEND_SUCCEEDED_FOLDER);
            _failedFolder = config.GetString(ConfigRequiredNames.SEND_FAILED_FOLDER);
            _sendFolder = config.GetString(ConfigRequiredNames.FAXSENDER_FOLDER);
            _testFolder = config.GetString(ConfigRequiredNames.TEST_OUTPUT_PATH);
            startWith = config.GetString(ConfigRequiredNames.TEST_FAXSENDER_FILE_NAME_START_WITH);
            tifFileName = Utils.FormatString("{0}.tif", startWith);
            xmlFileName = Utils.FormatString("{0}.xml", startWith);

            //tif and xml temporary file paths
            string dirc = @"C:/temp/";
            tifTmpFilePath = Utils.FormatString("{0}{1}", dirc, tifFileName);
            xmlTmpFilePath = Utils.FormatString("{0}{1}", dirc, xmlFileName);

            //Test success and failed outputs
            tifOkFilePath = FoldersBase.GetFilePath(_successFolder, tifFileName);
            tifFailedFilePath = FoldersBase.GetFilePath(_failedFolder, tifFileName);
            xmlOkFilePath = FoldersBase.GetFilePath(_successFolder, xmlFileName);
            xmlFailedFilePath = FoldersBase.GetFilePath(_failedFolder, xmlFileName);

            //Test copyed to the fax sender
            tifSendFilePath = FoldersBase.GetFilePath(_sendFolder, tifFileName);
            xmlSendFilePath = FoldersBase.GetFilePath(_sendFolder, xmlFileName);

            //Test in the executable folder
            string execPath = FoldersBase.GetExecutablePath();
            TifTemplateFilePath = FoldersBase.GetFilePath(execPath, ConfigAppSettings.Instance.TestCallImageFileName);
            XmlTemplateFilePath = FoldersBase.GetFilePath(execPath, ConfigAppSettings.Instance.TestCallXmlFileName);

            //Init file path to try to get destination port rsp ip ;
            string solvolia_test_exe_dirc = FoldersBase.GetFilePath(execPath, ConfigAppSettings.Instance.solvolia_test_exe_dir);
            Solvolia_test_call_sip_rsm_profile_cti2_file_cfg = string.Format("{0}{1}{2}", solvolia_test_exe_dirc, Path.DirectorySeparatorChar, "sip_rsm_profile_cti2.cfg"); 
            logger.Info("TestFolders.Init() - Solvolia_test_call_sip_rsm_profile_cti2_file_cfg = " + Solvolia_test_call_sip_rsm_profile_cti2_file_cfg);

            InitEnd();

        }



        #endregion

        #region TimerHandler
        protected void InitEnd()
        {
            InitDestination();
            CreateXml();

            TifTemplateExist = File.Exists(TifTemplateFilePath);
            XmlTemplateExist = File.Exists(XmlTemplateFilePath);

        }

        //IPv4 configuration for faxin destination IP

        protected void InitDestination()
        {
            string ip = "";
            string port = "";
            Configurations config = Configurations.Instance;
            FindSolvoliaFile_IP_PORT(ref ip, ref port);
            //if the cfg file doesn't give the IP use the configured one.
            if (string.IsNullOrEmpty(ip))
            {
                ip = config.GetString(ConfigOptionalNames.TEST_FAXSENDER_DESTINATION_IP);
            }
            logger.Info("Test xml file LOCAL IP: '{0}' .", SocketData.Instance.LocalIP);
            //If still no IP use the local one.
            ip = string.IsNullOrEmpty(ip) ? SocketData.Instance.LocalIP : ip;
            logger.Info("Test xml file configuration IP: '{0}' .", ip);
            //if the cfg file doesn't give the port use the configured one.
            if (string.IsNullOrEmpty(port))
            {
                port = config.GetString(ConfigOptionalNames.TEST_FAXSENDER_DESTINATION_PORT);
            }
            port = string.IsNullOrEmpty(port) ? "5060" : port;

            //format destinationip
            this.destinationip = Utils.FormatString("{0}:{1}", ip, port);
            logger.Info("Test xml file destination IP:PORT: '{0}' .", destinationip);
        }


        //Create new Xml file if is not exists from config template
        //FILE TEMPLATE
        //--------------
        //<?xml version="1.0" encoding="utf-8"?>
        //<faxoutinfo>
        //<callednum>1234567890</callednum>
        //<callingnum>7778889990</callingnum>
        //<retry>0</retry>
        //<localid>AC Test</localid>
        //<destinationip>ip:port</destinationip>
        //<error>200</error>
        //<note>Success</note>
        //</faxoutinfo>
        public const int ERROR_OK = 200;
        
        protected bool CreateXml()
        {
            if (!File.Exists(XmlTemplateFilePath))
            {
                logger.Warn("Test xml file: '{0}' is not exist. Create new.", XmlTemplateFilePath);
                try
                {
                    using (FileStream fs = File.Create(XmlTemplateFilePath)) { fs.Close(); }

                    string to = Configurations.Instance.GetString(ConfigRequiredNames.TEST_FAXSENDER_TO);
                    string from = Configurations.Instance.GetString(ConfigRequiredNames.TEST_FAXSENDER_FROM);
                    using (StreamWriter sw = new StreamWriter(XmlTemplateFilePath))
                    {
                        sw.WriteLine(@"<?xml version=""1.0"" encoding=""utf-8""?>");
                        sw.WriteLine(@"<faxoutinfo>");
                        sw.WriteLine(@"<callednum>" + to + @"</callednum>");
                        sw.WriteLine(@"<callingnum>" + from + @"</callingnum>");
                        sw.WriteLine(@"<retry>0</retry>");
                        sw.WriteLine(@"<localid>AC Test</localid>");
                        sw.WriteLine(@"<destinationip>" + destinationip + @"</destinationip>");
                        sw.WriteLine(@"<error>" + ERROR_OK + @"</error>");
                        sw.WriteLine(@"<note>Success</note>");
                        sw.WriteLine(@"</faxoutinfo>");
                        sw.Close();
                        logger.Info("Finished create new test fax xml file.");
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("Failed to create test send emeil xml file: '{0}'. Error: '{1}'.", XmlTemplateFilePath, ex.Message);
                }

            }

            bool res = File.Exists(XmlTemplateFilePath);
            if (!res)
            {
                logger.Error("Failed to create test xml file: '{0}'", XmlTemplateFilePath);
            }
            else
            {
                //override the destination ip in the existing file
                logger.Info("Test OVERWRIDE XML file destination IP/PORT: '{0}' .", destinationip);
                Utils.SetNodeElementValue(XmlTemplateFilePath, TestElements.faxoutinfo, TestElements.destinationip, destinationip);
            }
            return res;
        }


        //Read the IP and port from the cfg file
        protected void FindSolvoliaFile_IP_PORT(ref string ip, ref string port)
        {
            //1.Start to Read lines.
            string solvolia_search_key_ip = "SIP_OTF_SIPAddress";
            string solvolia_search_key_port = "SIP_OTF_SIPPort";
            string solvolia_cfg_file = Solvolia_test_call_sip_rsm_profile_cti2_file_cfg;

            if (File.Exists(solvolia_cfg_file))
            {
                try
                {
                    string[] solvolia_config_lines = File.ReadAllLines(solvolia_cfg_file);
                    string tmpIP = "";
                    string tmpPORT = "";
                    //Get one by one
                    foreach (string l in solvolia_config_lines)
                    {
                        //1. IP
                        tmpIP = GetSolvoliaFileLineKeyValue(l, solvolia_search_key_ip);
                        if (!String.IsNullOrEmpty(tmpIP))
                        {
                            ip = tmpIP;
                            logger.Info("FindSolvoliaFile_IP_PORT, file configuration IP: '{0}' .", ip);
                        }

                        //2. Port
                        tmpPORT = GetSolvoliaFileLineKeyValue(l, solvolia_search_key_port);
                        if (!String.IsNullOrEmpty(tmpPORT))
                        {
                            port = tmpPORT;
                            logger.Info("FindSolvoliaFile_IP_PORT, file configuration PORT: '{0}' .", port);
                        }

                        //3. if u find port and ip exit the ciclie..
                        if (!String.IsNullOrEmpty(ip) && !String.IsNullOrEmpty(port))
                            break;
                    }
                }
                catch (Exception ex)
                {
                    logger.Error("FindSolvoliaFile_IP_PORT method failed. Read all lines from file: '{0}'. Error: '{1}'.", solvolia_cfg_file, ex.Message);

                }


            }
            else
            {
                logger.Warn("GetSolvoliaFileIP, file NOT EXISTS '{0}' .", solvolia_cfg_file);
            }

        }
        protected string GetSolvoliaFileLineKeyValue(string _line, string _key)
        {
            //2. Parsing to get ip/port
            try
            {
                if (!String.IsNullOrEmpty(_line) && (!String.IsNullOrEmpty(_key)) && _line.Contains(_key))
                {
                    /*One line in the .cfg file:
                    SIP_OTF_SIPAddress = 192.168.8.2; 
                    * */
                    string[] tmpIPPORT = _line.Split('='); //192.168.8.2;
                    if (tmpIPPORT != null && tmpIPPORT.Length == 2)
                    {
                        string keyValue = tmpIPPORT[1];
                        if (!String.IsNullOrEmpty(keyValue))
                        {
                            //Remove quotes, ';' and spaces
                            keyValue = keyValue.Replace("\"", "").Replace(";", "").Replace(" ","").Trim();
                        }
                        //192.168.8.2 or 5060
                        return keyValue;
                    }

                }


            }
            catch (Exception ex)
            {
                logger.Error("GetSolvoliaFileLineKeyValue method failed. Line : {0} . Key : '{1}'. Error: '{2}'.", _line, _key, ex.Message);
            }
            return "";
        }

        #endregion

        #region copy
        /// <summary>
        /// Copy test tif && xml file to the send folder
        /// </summary>
        /// <returns></returns>
        public bool Copy()
        {
            return Utils.Copy(TifTemplateFilePath, tifSendFilePath, false) && Utils.Copy(XmlTemplateFilePath, xmlSendFilePath, false);
        }
        #endregion

        #region check
        /// <summary>
        /// After seding the test xml & tif fil to fax sender
        /// -check if ok parings xml & tif files were found.
        /// -else if Failed file was received by fax sender log the host received code.
        /// </summary>
        /// <returns></returns>
        public WatchTestFaxError Check()
        {
            WatchTestFaxError result = WatchTestFaxError.FAX_TEST_FAILED;

            if (File.Exists(xmlOkFilePath))
            {
                FileInfo[] fsi = Utils.GetFilesInfo(_testFolder);

                if (fsi != null)
                {
                    //if pair xml & tif in the test folder
                    if (fsi.Length == 2)
                    {
                        result = WatchTestFaxError.OK;

                    }
                    else
                    {
                        logger.Warn("Failed to receive test fax. PAIR file was not found in the folder: {0}.", _successFolder);
                    }

                }
                else
                {
                    logger.Warn("Failed to send test fax. Xml file was not found in the folder: {0}.", _successFolder);
                }

            }
            else if (File.Exists(xmlFailedFilePath))
            {
                int errorval = Utils.GetNodeIntValue(xmlFailedFilePath, TestElements.faxoutinfo, TestElements.error);

                if (errorval != ERROR_OK)
                {
                    string note = Utils.GetNodeValue(xmlFailedFilePath, TestElements.faxoutinfo, TestElements.note);
                    logger.Warn("Failed to test fax call by error: {0} and note: {1}", errorval, note);
                }
            }



            Clean();

            bool isSucceed = (result == WatchTestFaxError.OK);
            if (isSucceed)
            {
                logger.Info("TEST CALL OK +++++++++++++++ TEST CALL OK  +++++++++++++++ TEST CALL OK  +++++++++++++++");
            }
            else
            {
                logger.Warn("TEST CALL FAILED ================= TEST CALL FAILED  ================= TEST CALL FAILED  =================");
                logger.Warn("TEST CALL FAILED RESULT: {0}.", result.ToString());
                InitEnd();
            }
            Email.Instance.Send(isSucceed);

            return result;
        }

        #endregion

        #region clean
        /// <summary>
        /// After test call finished clean all files in: - temporary, success, fail, faxsender and test folders
        /// </summary>
        public void Clean()
        {
            logger.Info("Start to delete test call folders.");
            //remove in the temporary folder: tif & xml
            Utils.Remove(tifTmpFilePath);
            Utils.Remove(xmlTmpFilePath);
            //remove in the test success folder: tif & xml
            Utils.Remove(tifOkFilePath);
            Utils.Remove(xmlOkFilePath);
            //remove in the test failed folder: tif & xml
            Utils.Remove(tifFailedFilePath);
            Utils.Remove(xmlFailedFilePath);
            //remove in the faxsender folder: tif & xml
            Utils.Remove(tifSendFilePath);
            Utils.Remove(xmlSendFilePath);

            Utils.Remove(Utils.GetFilesInfo(_testFolder));
        }

        #endregion
    }
}
