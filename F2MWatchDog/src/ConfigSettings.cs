using System;
using System.Text;
using System.Configuration;
using F2MHelper;
using System.Web;
using System.Web.Util;

namespace F2MWatchDog
{
    /// <summary>
    /// Row element of faxsender xml fax details
    /// </summary>
    internal enum TestElements
    {
        faxoutinfo,
        destinationip,
        error,
        note
    };

    /// <summary>
    /// F2E request parameters names to handle request to test with faxreceiver service.
    /// </summary>
    public enum WatchRequestParameters
    {
    	serviceName,
		directory,
		days,
		fileName,
		host,
		port,
		timeout
    };  

    /// <summary>
    /// Faxreceiver service names
    /// </summary>
    public enum FaxReceiverServices
    {
        BladeWare,
        Fax_Receiver
    };

    /// <summary>
    /// F2M methods - faxsender in app.config watchFax and faxreceiver in app.config watchHttpFolder
    /// </summary>
    public enum WatchMethods
    {
		startService,
		stopService,
        restartService,
        testDeleteInfo,
        runBatch,
        getInstalledPrinters,
        getPrinterStatus,
        isValidDefaultPrinter,
        refreshDefaultPrinter,
        getDefaultPrinter,
        isValidSmtp
    }

    /// <summary>
    /// OK is the first member, so it has value 0 and is the default of the type. Inserting members
    /// before it changes that and shifts the numeric values of every member that follows.
    /// </summary>
    public enum WatchTestFaxError
    {
        [System.ComponentModel.Description("Succeeded to test the fax.")]
        OK,
        [System.ComponentModel.Description("")]
        FAX_TEXT_NOT_FOUND,
        [System.ComponentModel.Description("Called number is not defined in the fax details.")]
        FAX_CALLEDNUM_NOT_DEFINED,
        [System.ComponentModel.Description("Fax has unknown called number.")]
        FAX_UNKNOWN_CALLEDNUM,
        [System.ComponentModel.Description("Fax image file is not found in the success or failed folder.")]
        FAX_IMAGE_NOT_FOUND,
        [System.ComponentModel.Description("Fax xmlfile is not found in the success or failed folder.")]
        FAX_XML_NOT_FOUND,
        [System.ComponentModel.Description("Fax to test has invalid file size.")]
        FAX_INVALID_SIZE,
        [System.ComponentModel.Description("Fax test send is failed.")]
        FAX_TEST_FAILED,
        [System.ComponentModel.Description("Fax receiver service is down.")]
        FAX_SERVICE_DOWN,
        [System.ComponentModel.Description("Fax receiver service is not installed.")]
        FAX_SERVICE_NOT_INSTALLED
    };


    /// <summary>
    /// A single instance is created when the type is first used. Every property is set only in Init
    /// and is read-only outside this class.
    /// </summary>
    public class ConfigAppSettings : ConfigAppSettingsBase
    {
        /// <summary>
        /// Gets the web api IP.
        /// </summary>
        /// <value>
        /// The web fax rec API IP.
        /// </value>
        public string web_fax_rec_api_ip
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the name of the alarm test fax receiver file.
        /// </summary>
        /// <value>
        /// The name of the alarm test fax receiver file.
        /// </value>
        public string alarm_test_fax_receiver_file_name
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the service wait timeout.
        /// </summary>
        /// <value>
        /// The service wait timeout.
        /// </value>
        public int serviceWaitTimeout
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the delete_archive_hour.
        /// </summary>
        /// <value>
        /// The delete_archive_hour.
        /// </value>
        public int delete_archive_hour
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the of delete_archive_after.
        /// </summary>
        /// <value>
        /// The delete_archive_after.
        /// </value>
        public int delete_archive_after
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the check_cometrex_timeout.
        /// </summary>
        /// <value>
        /// The check_cometrex_timeout.
        /// </value>
        public int check_cometrex_timeout
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the solvolia_test_exe_dir.
        /// </summary>
        /// <value>
        /// The solvolia_test_exe_dir.
        /// </value>
        public string solvolia_test_exe_dir
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the solvolia_test_send_process_timeout.
        /// </summary>
        /// <value>
        /// The solvolia_test_send_process_timeout.
        /// </value>
        public int solvolia_test_send_process_timeout
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the name of the test call image file.
        /// </summary>
        /// <value>
        /// The name of the test call image file.
        /// </value>
        public string TestCallImageFileName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the name of the test call XML file.
        /// </summary>
        /// <value>
        /// The name of the test call XML file.
        /// </value>
        public string TestCallXmlFileName
        {
            get;
            private set;
        }
        public int CheckDefaultPrinterTimeout
        {
            get;
            private set;
        }

        protected static readonly ConfigAppSettings _instance = new ConfigAppSettings();

        /// <summary>
        /// Gets the instance of this service.
        /// </summary>
        /// <value>
        /// The instance of this service.
        /// </value>
        public static ConfigAppSettings Instance
        {
            get { return ConfigAppSettings._instance; }
        }

        private ConfigAppSettings()
        {
            Init();
        }

        protected override void Init()
        {
            base.Init();
            // If any read throws, the rest are skipped. Properties assigned before the failing
            // line keep their values, and the ones after it stay null or 0. For example, a failure
            // on the first WatchHttpFolders key leaves TestCallImageFileName null.
            try
            {
                web_fax_rec_api_ip = Utils.GetString(ConfigurationSettings.AppSettings["web_fax_rec_api_ip"], "localhost");
                alarm_test_fax_receiver_file_name = Utils.GetString(ConfigurationSettings.AppSettings["alarm_test_fax_receiver_file_name"], "faxreceiver.txt");

                // These keys are the WatchHttpFolders member names through ToString(), so renaming
                // a member changes which app.config key is read. The test file names, the printer
                // timeout and the listener IP below use literal key strings instead.
                serviceWaitTimeout = Utils.GetInt(ConfigurationSettings.AppSettings[WatchHttpFolders.serviceWaitTimeout.ToString()], 10);
                delete_archive_hour = Utils.GetInt(ConfigurationSettings.AppSettings[WatchHttpFolders.delete_archive_hour.ToString()], 1);
                check_cometrex_timeout = Utils.GetInt(ConfigurationSettings.AppSettings[WatchHttpFolders.check_cometrex_timeout.ToString()], 60);
                delete_archive_after = Utils.GetInt(ConfigurationSettings.AppSettings[WatchHttpFolders.delete_archive_after.ToString()], 30);
                solvolia_test_exe_dir = Utils.GetString(ConfigurationSettings.AppSettings[WatchHttpFolders.solvolia_test_exe_dir.ToString()], @"C:\Program Files (x86)\Solvolia\otf\bin");
                solvolia_test_send_process_timeout = Utils.GetInt(ConfigurationSettings.AppSettings[WatchHttpFolders.solvolia_test_send_process_timeout.ToString()], 0);

                TestCallImageFileName = Utils.GetString(ConfigurationSettings.AppSettings["test_fax_tif"], "test_fax.tif");
                TestCallXmlFileName = Utils.GetString(ConfigurationSettings.AppSettings["test_fax_xml"], "test_fax.xml");
                CheckDefaultPrinterTimeout = Utils.GetInt(ConfigurationSettings.AppSettings["CHECK_DEFAULT_PRINTER_TIMEOUT"], 60);

                // The listener IP falls back to the Description text of
                // ConfigOptionalNames.HTTP_LISTENER_IP, as returned by
                // DllEnums.GetEnumDescription.
                AddOrUpdate(ConfigOptionalNames.HTTP_LISTENER_IP, Utils.GetString(ConfigurationSettings.AppSettings["http_listener_ip"], DllEnums.GetEnumDescription(ConfigOptionalNames.HTTP_LISTENER_IP)));
                // This must run after CheckDefaultPrinterTimeout is read above. It copies that
                // value as text into the shared option store, for example 60 becomes "60", so the
                // property and the store agree.
                AddOrUpdate(ConfigOptionalNames.CHECK_DEFAULT_PRINTER_TIMEOUT, CheckDefaultPrinterTimeout.ToString());
            }
            catch (Exception ex)
            {
                logger.Error("Failed to init app settings. Error: '{0}'.", ex.Message);
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources
        /// </summary>
        public override bool Dispose()
        {
            return base.Dispose();
        }
    }

    /// <summary>
    /// Class implements descriptions for all enums: method, watch element, test fax element, test fax error
    /// </summary>
    public class Enums : DllEnums
    {
        public Enums()
        {

        }
    }
}
