using System.Collections.Generic;
using System.IO;

namespace F2MHelper
{
    /// <summary>
    /// Every setting is kept as a pair. The working value can be overwritten by a subclass through
    /// its protected setter. The _default twin can only be set by this class. Init assigns both
    /// from the same literal, so after Load replaces working values the twin still holds the
    /// built-in value. Flags such as "0"/"1" and several numbers are stored as strings and must be
    /// parsed where they are used.
    /// </summary>
    public partial class ConfigAppSettingsBase
    {
        #region "Base properties"

        public string capi_connect_count { get; protected set; }
        public string capi_connect_count_default {get; private set;}
        public string error_sound_file { get; protected set; }
        public string error_sound_file_default { get; private set; }
        /// <summary>
        /// Holds a range as text: two millisecond values joined by a hyphen, "300-3000" by default.
        /// This differs from wait_thread_intervals_ms, which holds a single number.
        /// </summary>
        public string wait_thread_random_intervals_ms { get; protected set; }
        public string wait_thread_random_intervals_ms_default { get; private set; }
        public string wait_thread_intervals_ms { get; protected set; }
        public string wait_thread_intervals_ms_default { get; private set; }
        public string send_alarm_timeout_ms { get; protected set; }
        public string send_alarm_timeout_ms_default { get; private set; }
        public string alarm_service_path { get; protected set; }
        public string alarm_service_path_default { get; private set; }
        public string support_ocr { get; protected set; }
        public string support_ocr_default { get; private set; }
        public int connect_timeout { get; protected set; }
        public int connect_timeout_default { get; private set; }
        public string check_image_files { get; protected set; }
        public string check_image_files_default { get; private set; }
        public string convert_to_notification_fail_pdf { get; protected set; }
        public string convert_to_notification_fail_pdf_default { get; private set; }
        public int transfer_delay { get; protected set; }
        public int transfer_delay_default { get; private set; }

        public int slow_transfer_threshold { get; protected set; }
        public int slow_transfer_threshold_default { get; private set; }
        public int delete_empty_folders { get; protected set; }
        public int delete_empty_folders_default { get; private set; }
        public int delete_empty_folders_delay { get; protected set; }
        public int delete_empty_folders_delay_default { get; private set; }

        public int delete_cache_folders { get; protected set; }
        public int delete_cache_folders_default { get; private set; }

        #endregion

        #region "Cover page setting"

        #region cover page name

        /// <summary>
        /// Get cover page template name of QVOutput for fax and some mode
        /// </summary>
        public string cp_template_name_vbs { get; protected set; }
        public string cp_template_name_vbs_default { get; private set; }

        /// <summary>
        /// Get cover page template name of QVOutput for fax and some mode
        /// </summary>
        public string cp_template_name_qvof { get; protected set; }
        public string cp_template_name_qvof_default { get; private set; }

        /// <summary>
        /// Get cover page template name of RightFax for fax
        /// </summary>
        public string cp_template_name_rfnetwork { get; protected set; }
        public string cp_template_name_rfnetwork_default { get; private set; }

        /// <summary>
        /// Get cover page template name of image cover page handle by ImageHandle in FaxCommon
        /// </summary>
        public string cp_template_name_vbs_image_file { get; protected set; }
        public string cp_template_name_vbs_image_file_default { get; private set; }

        /// <summary>
        /// FaxExtenstion coverpage template name for TIF
        /// </summary>
        public string faxex_cp_template_name_tiff { get; protected set; }
        public string faxex_cp_template_name_tiff_default { get; private set; }

        /// <summary>
        /// FaxExtenstion coverpage template name for PDF
        /// </summary>
        public string faxex_cp_template_name_pdf { get; protected set; }
        public string faxex_cp_template_name_pdf_default { get; private set; }

        /// <summary>
        /// Get cover page template name of TUP for fax and some mode
        /// </summary>
        public string cp_template_name_tup { get; protected set; }
        public string cp_template_name_tup_default { get; private set; }

        #endregion

        #region cover page enable

        /// <summary>
        /// Get cover page template name mode of QVOutput for fax and some mode
        /// </summary>
        public string cp_template_enable_vbs { get; protected set; }
        public string cp_template_enable_vbs_default { get; private set; }

        /// <summary>
        /// Get cover page template name mode of QVOutput for fax and some mode
        /// </summary>
        public string cp_template_enable_qvof { get; protected set; }
        public string cp_template_enable_qvof_default { get; private set; }

        /// <summary>
        /// Get cover page template name mode of RightFax for fax
        /// </summary>
        public string cp_template_enable_rfnetwork { get; protected set; }
        public string cp_template_enable_rfnetwork_default { get; private set; }

        /// <summary>
        /// Get cover page template name mode of image cover page handle by ImageHandle in FaxCommon
        /// </summary>
        public string cp_template_enable_vbs_image_file { get; protected set; }
        public string cp_template_enable_vbs_image_file_default { get; private set; }

        /// <summary>
        /// FaxExtenstion coverpage template name mode for TIF
        /// </summary>
        public string faxex_cp_template_enable_tiff { get; protected set; }
        public string faxex_cp_template_enable_tiff_default { get; private set; }
        /// <summary>
        /// FaxExtenstion coverpage template name mode for PDF
        /// </summary>
        public string faxex_cp_template_enable_pdf { get; protected set; }
        public string faxex_cp_template_enable_pdf_default { get; private set; }
        /// <summary>
        /// Get cover page template name mode of TUP for fax and some mode
        /// </summary>
        public string cp_template_enable_tup { get; protected set; }
        public string cp_template_enable_tup_default { get; private set; }
        #endregion

        #region cover page valid data

        /// <summary>
        /// Use coverpage framework execute cover page template of QVOutput for fax and some mode
        /// </summary>
        public string cp_template_validdata_vbs { get; protected set; }
        public string cp_template_validdata_vbs_default { get; private set; }

        /// <summary>
        /// Use coverpage framework execute cover page template of FaxExtension
        /// </summary>
        public string cp_template_validdata_qvof { get; protected set; }
        public string cp_template_validdata_qvof_default { get; private set; }

        /// <summary>
        /// Use coverpage framework execute cover page template of RightFax for fax
        /// </summary>
        public string cp_template_validdata_rfnetwork { get; protected set; }
        public string cp_template_validdata_rfnetwork_default { get; private set; }

        /// <summary>
        /// Use coverpage framework execute cover page template of image cover page handle by ImageHandle in FaxCommon
        /// </summary>
        public string cp_template_validdata_vbs_image_file { get; protected set; }
        public string cp_template_validdata_vbs_image_file_default { get; private set; }

        public string cp_template_validdata_global { get; protected set; }
        public string cp_template_validdata_global_default { get; private set; }

        #endregion

        #region special cp

        public int cp_font_size { get; protected set; }
        public int cp_font_size_default { get; private set; }
        public int cp_slice_max_lines { get; protected set; }
        public int cp_slice_max_lines_default { get; private set; }

        public int cp_subject_slice_max_lines { get; protected set; }
        public int cp_subject_slice_max_lines_default { get; private set; }

        public int cp_subject_max_lines { get; protected set; }
        public int cp_subject_max_lines_default { get; private set; }
        #endregion

        #region "Inner CoverPage cdata_files"

        /// <summary>
        /// Setting inner coverpage cdata valid data for process.
        /// <para/>If not Exists or Empty, it not inner coverpage not cdata File
        /// </summary>
        public string cp_inner_cdata_validdata_global { get; protected set; }
        /// <summary>
        /// Setting inner coverpage cdata valid data for process.
        /// <para/>If not Exists or Empty, it not inner coverpage not cdata File
        /// </summary>
        public string cp_inner_cdata_validdata_global_default { get; private set; }

        /// <summary>
        /// Setting inner coverpage cdata Files.
        /// </summary>
        public string cp_inner_cdata_files { get; protected set; }
        /// <summary>
        /// Setting inner coverpage cdata Files.
        /// </summary>
        public string cp_inner_cdata_files_default { get; private set; }

        /// <summary>
        /// Setting inner coverpage cdata replace strings
        /// </summary>
        public Dictionary<string, object> cp_inner_cdata_transfer { get; protected set; }

        /// <summary>
        /// Setting inner coverpage cdata remove sub string, lay value is valid data
        /// </summary>
        public Dictionary<string, object> cp_inner_cdata_remove { get; protected set; }

        /// <summary>
        /// Setting inner coverpage cdata file header for remvoe first row.
        /// <para/>If it is Empty or Not Exists, will not remove the file header
        /// </summary>
        public string cp_inner_cdata_header { get; protected set; }

        /// <summary>
        /// Setting inner coverpage cdata file header for remvoe first row.
        /// <para/>If it is Empty or Not Exists, will not remove the file header
        /// </summary>
        public string cp_inner_cdata_header_default { get; private set; }

        #endregion

        #region "CoverPage CaptionId"

        /// <summary>
        /// Setting coverpage caption id global for process.
        /// <para/>If not Exists or Empty, it not valid
        /// </summary>
        public string cp_captionId_validdata_global { get; protected set; }
        /// <summary>
        /// Setting coverpage caption id global for process.
        /// <para/>If not Exists or Empty, it not valid
        /// </summary>
        public string cp_captionId_validdata_global_default { get; private set; }
        #endregion
        #endregion
        #region "FAX library  for PureMail and MicroSoftExchange"

        public int pm_library_rights { get; protected set; }
        public int pm_library_rights_default { get; private set; }
        public int pm_library_recycle { get; protected set; }
        public int pm_library_recycle_default { get; private set; }
        public int pm_library_quota { get; protected set; }
        public int pm_library_quota_default { get; private set; }

        #endregion

        #region "LOGS"

        /// <summary>
        /// (Get/Set) Nlog application rule name.
        /// </summary>

        /// <summary>
        /// (Get/Set) Nlog application rule name.
        /// </summary>
        public string log_file_target_default { get; private set; }

        public string log_file_value { get; protected set; }
        public string log_file_value_default { get; private set; }

        public int log_size_limit_KB { get; protected set; }
        public int log_size_limit_KB_default { get; private set; }
        public string log_file_name_default { get; private set; }
        public string log_arc_file_name_default { get; private set; }
        
        #endregion
        #region "PRODCESS LIMIT"
        /// <summary>
        /// The two limits use different units: the maximum is in megabytes and the minimum in
        /// kilobytes. The defaults 20480 and 200 therefore mean 20 GB and 200 KB.
        /// </summary>
        public long max_send_files_size_MB { get; protected set; }
        public long max_send_files_size_MB_default { get; private set; }
        public long min_send_files_size_KB { get; protected set; }
        public long min_send_files_size_KB_default { get; private set; }

        public string watermark { get; protected set; }
        public string watermark_default { get; private set; }
        public int rotate_degrees { get; protected set; }
        public int rotate_degrees_default { get; private set; }
        public int threshold { get; protected set; }
        public int threshold_default { get; private set; }
        public int bright_gradient { get; protected set; }
        public int bright_gradient_default { get; private set; }

        public int verticle_distance { get; protected set; }
        public int verticle_distance_default { get; private set; }
        public int horizontal_interval { get; protected set; }
        public int horizontal_interval_default { get; private set; }
        /// <summary>
        /// This is a float percentage, so the default 50 means half, not a 0 to 1 fraction.
        /// </summary>
        public float text_transparency_percent { get; protected set; }
        public float text_transparency_percent_default { get; private set; }

        #region Thread Setting
        /// <summary>
        /// The two convert timeouts are in milliseconds and default to 1000 and 10000.
        /// </summary>
        public int unit_convert_event { get; protected set; }
        public int unit_convert_event_default { get; private set; }
        public int convert_run_thread_timeout_ms { get; protected set; }
        public int convert_run_thread_timeout_ms_default { get; private set; }
        public int convert_wait_thread_timeout_ms { get; protected set; }
        public int convert_wait_thread_timeout_ms_default { get; private set; }

        #endregion

        #endregion

        internal const string PRIAVTE_SERVICE_NAME_ = "QVOutput_x64_Service_Name";
        internal const string PRIAVTE_EVENT_LOG_NAME_ = "QVOutput_x64_SHARE";

        /// <summary>
        /// Sets the built-in values; the settings themselves are read by Init, which each
        /// subclass calls from its own constructor.
        /// </summary>
        public ConfigAppSettingsBase()
        {
            InitDefaults();
            
        }
        /// <summary>
        /// Joins a folder and a pattern with exactly one backslash between them. For example, "
        /// C:\Svc " with "x.exe" gives "C:\Svc\x.exe", and "C:\Svc\" gives the same. A null or
        /// empty folder yields an empty string rather than the bare pattern. The pattern itself is
        /// neither trimmed nor checked.
        /// </summary>
        protected string SetServicePath(string path, string patten)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }

            path = path.Trim();

            if (!path.EndsWith("\\")) 
            {
                path += "\\";
            }

            return path + patten;
        }
        /// <summary>
        /// This is empty in this class, so only an override gives it effect. LoadDefault passes
        /// 20480 and 200, the same values Init gives max_send_files_size_MB and
        /// min_send_files_size_KB.
        /// </summary>
        public virtual void setSizeLimit(long size, long minSize) { }

        /// <summary>
        /// This is empty here, so a plain instance keeps the Init values until a subclass supplies
        /// the actual reading.
        /// </summary>
        public virtual void Load() { }

        public virtual void LoadDefault() 
        {
            setSizeLimit(20480, 200);
        }
        /// <summary>
        /// Sets every working value and its default to the same built-in value.
        /// cp_inner_cdata_transfer and cp_inner_cdata_remove have no default twin and are rebuilt
        /// each time Init runs.
        /// </summary>
        protected virtual void InitDefaults()
        {
            //***************** Base properties ***************//
            capi_connect_count = capi_connect_count_default = "5";
            // Resolved once, when the object is built: the Data\wave\error.wav file under the
            // folder GetCallerExecutablePath returns.
            error_sound_file = error_sound_file_default = FoldersBase.GetExecutablePath()+ "\\Data\\wave\\error.wav";
            wait_thread_random_intervals_ms = wait_thread_random_intervals_ms_default = "300-3000";
            wait_thread_intervals_ms = wait_thread_intervals_ms_default = "3000";
            send_alarm_timeout_ms = send_alarm_timeout_ms_default = "5000";
            alarm_service_path = alarm_service_path_default = "http://localhost/restApi/standard/alarm";
            support_ocr = support_ocr_default = "0";

            connect_timeout = connect_timeout_default = 0;
            check_image_files = check_image_files_default = "0";
            convert_to_notification_fail_pdf = convert_to_notification_fail_pdf_default = "0";
            transfer_delay = transfer_delay_default = 1000;

            // Evaluates to 10,485,760.
            slow_transfer_threshold = slow_transfer_threshold_default = (10 * 1024 * 1024);
            delete_empty_folders = delete_empty_folders_default = 15;
            delete_empty_folders_delay = delete_empty_folders_delay_default = 30;

            delete_cache_folders = delete_cache_folders_default = 1;

            //***************** Cover page setting ***************//

            cp_template_name_vbs = cp_template_name_vbs_default = "CoverPage";
            cp_template_name_qvof = cp_template_name_qvof_default = "CoverPage";
            cp_template_name_rfnetwork = cp_template_name_rfnetwork_default = "RightFaxCoverPage";
            cp_template_name_vbs_image_file = cp_template_name_vbs_image_file_default = "image";
            faxex_cp_template_name_tiff = faxex_cp_template_name_tiff_default = "RightFaxCoverPage";
            faxex_cp_template_name_pdf = faxex_cp_template_name_pdf_default = "RightFaxCoverPage";
            cp_template_name_tup = cp_template_name_tup_default = "CoverPage";

            cp_template_enable_vbs = cp_template_enable_vbs_default = "0";
            cp_template_enable_qvof = cp_template_enable_qvof_default = "0";
            cp_template_enable_rfnetwork = cp_template_enable_rfnetwork_default = "1";
            cp_template_enable_vbs_image_file = cp_template_enable_vbs_image_file_default = "0";
            faxex_cp_template_enable_tiff = faxex_cp_template_enable_tiff_default = "1";
            faxex_cp_template_enable_pdf = faxex_cp_template_enable_pdf_default = "1";
            cp_template_enable_tup = cp_template_enable_tup_default = "0";

            cp_template_validdata_vbs = cp_template_validdata_vbs_default = "1";
            cp_template_validdata_qvof = cp_template_validdata_qvof_default = "1";
            cp_template_validdata_rfnetwork = cp_template_validdata_rfnetwork_default = "1";
            cp_template_validdata_vbs_image_file = cp_template_validdata_vbs_image_file_default = "1";
            cp_template_validdata_global = cp_template_validdata_global_default = "1";

            cp_font_size = cp_font_size_default = 33;
            cp_slice_max_lines = cp_slice_max_lines_default = 11;

            cp_subject_slice_max_lines = cp_subject_slice_max_lines_default = 4;
            cp_subject_max_lines = cp_subject_max_lines_default = 4;

            cp_inner_cdata_validdata_global = cp_inner_cdata_validdata_global_default = "1";
            // Several cdata file names are joined with "+" in one string. Each name is also a key
            // in the two dictionaries below, so keep the spellings identical across all three,
            // including "LSFroms".
            cp_inner_cdata_files = cp_inner_cdata_files_default = "LSFroms.cdata+Comm_LSLog.cdata";
            // Keyed by cdata file name. Each value is a Dictionary<string, string> stored as
            // object, so readers must cast it back. The inner keys are written in
            // regular-expression form, with their replacements as values. Read that way,
            // ",([0-9])" with ", \1" turns "a,5" into "a, 5". The C# literal "\\r\\n" is the four
            // characters \r\n, not an actual line break.
            cp_inner_cdata_transfer = new Dictionary<string, object>()
                {
                    {
                        "LSFroms.cdata", new Dictionary<string, string>()
                        { 
                            { ";", "\\r\\n"} 
                        }
                    },
                    {   
                        "Comm_LSLog.cdata", new Dictionary<string, string>()
                        { 
                            { ";", "\\r\\n" },
                            { ",([0-9])", ", \\1"}
                        }
                    }
                };
            // Same shape as cp_inner_cdata_transfer: per file, a string-to-string map stored as
            // object. Each key is the text to take out and its value what stays in its place. A
            // double quote maps to an empty string, so quotes are dropped.
            cp_inner_cdata_remove = new Dictionary<string, object>()
                {
                    {   
                        "LSFroms.cdata",new Dictionary<string,string>()
                        {
                            {"\\+621#","#"}, { "\"", ""} 
                        }
                    },
                    { 
                        "Comm_LSLog.cdata",new Dictionary<string,string>()
                        {
                            { "\"","" }
                        }
                    }
                };
            cp_inner_cdata_header = cp_inner_cdata_header_default = "1";


            cp_captionId_validdata_global = cp_captionId_validdata_global_default = "1";



            //***************** FAX library setting ***************//
            pm_library_rights = pm_library_rights_default = 500;
            pm_library_recycle = pm_library_recycle_default = 500;
            pm_library_quota = pm_library_quota_default = 2000;

            //***************** LOGS setting ***************//
            log_file_target = log_file_target_default = "file";
            log_file_value = log_file_value_default = "Auto";

            // 40960 KB is 40 MB.
            log_size_limit_KB = log_size_limit_KB_default = 40960;
            log_file_name = log_file_name_default = "Fax2Mail.log";
            // "{#}" is NLog's placeholder for the archive number, so each archive file gets its
            // own number in that spot.
            log_arc_file_name = log_arc_file_name_default = "Fax2Mail-{#}.log";

            //***************** process limit setting ***************//
            max_send_files_size_MB = max_send_files_size_MB_default = 20480;
            min_send_files_size_KB = min_send_files_size_KB_default = 200;

            watermark = watermark_default = "0";
            rotate_degrees = rotate_degrees_default = 45;
            threshold = threshold_default = 0;
            bright_gradient = bright_gradient_default = 0;
            verticle_distance = verticle_distance_default = 150;
            horizontal_interval = horizontal_interval_default = 150;
            text_transparency_percent = text_transparency_percent_default = 50;

            unit_convert_event = unit_convert_event_default = 50;
            convert_run_thread_timeout_ms = convert_run_thread_timeout_ms_default = 1000;
            convert_wait_thread_timeout_ms = convert_wait_thread_timeout_ms_default = 10000;

        }



    }
}
