/*
 * Defines the named constants the helper shares: status and result codes, setting names with their
 * default text, folder, column, JSON, XML and template placeholder names, plus three delegate
 * types and one interface. Most members matter for their names, because ToString() yields the
 * exact text used as a key, element, column or token. StatusBase below, for example, keys its
 * GetAsArray dictionary by XmlElements names such as serviceName and startTime.
 * ConfigOptionalNames keeps its defaults in System.ComponentModel.Description attributes, which
 * are read through reflection and not through the member's integer. Several sets hold names that
 * differ only in letter case, and C# keeps each of these as a distinct member.
 */
namespace F2MHelper
{
   /// <summary>
   /// In enums without explicit values each member's number is its position. Inserting or
   /// reordering members therefore changes the integers but not the names that ToString() returns.
   /// </summary>
   public enum AlarmComponentEnum
    {
        /// <summary>
        /// Admin is the only member, so any other AlarmComponentEnum value has no name, and
        /// ToString() returns it as digits.
        /// </summary>
        Admin =0
    }
   public enum AlarmNameEnum
    {
        /// <summary>
        /// Explicit values stop after the second member.
        /// HIGH_FAX_OUTBOUND_FAILED_SEND_TO_EXTERNAL_RECIPIENT therefore continues at 2 and
        /// RECIPIENT_ADDRESS_APPLY at 3. The trailing comma is allowed and adds no member.
        /// </summary>
        acVaSysActionFailedEvent =0,
        acVaUsrActionFailedEvent =1,
        HIGH_FAX_OUTBOUND_FAILED_SEND_TO_EXTERNAL_RECIPIENT,
        RECIPIENT_ADDRESS_APPLY,
    }

   /// <summary>
   /// Numeric order is not severity order: Warning is 4, above Major at 3. Compare members by name,
   /// not by value.
   /// </summary>
   public enum AlarmSeverityEnum
    {
        /// <summary>
        /// Cleared at 0 is also the default of an unassigned AlarmSeverityEnum field, so a severity
        /// that was never set reads as Cleared.
        /// </summary>
        Cleared =0,
        Indeterminate =1,
        Minor =2,
        Major =3,
        Warning =4,
        Critical =5
    }

   public enum AlarmTypeEnum
    {
        /// <summary>
        /// INFO takes 1 from its position after Event = 0.
        /// </summary>
        Event =0,
        INFO,
    }

   
    public enum CdrDbSchema
    {
        /// <summary>
        /// No values are given, so each member's integer is its position, from services_try at 0 to
        /// jobid at 49. id and ID, and status and Status, differ only in case and stay separate
        /// members that only a case-sensitive comparison tells apart.
        /// </summary>
        services_try,
        create_time,
        cli,
        displayname,
        dn,
        headers,
        id,
        notes,
        pages,
        port,
        services_status,
        status,
        time,
        email,
        path,
        faxid,
        printer,
        ArchiveFile,
        CODE,
        COMMUNICATION_SID,
        CallerID,
        F2M_OPTION_2,
        F2M_OPTION_7,
        FilePath,
        ID,
        LAST_FAX_STATUS,
        LAST_STATUS,
        Note,
        RESULT,
        RESULT_DETAILS,
        RetryCounter,
        Source,
        Status,
        The_Time,
        TransmitStatusNumber,
        TransmitStatusText,
        att_callduration,
        att_callednumber,
        att_callingnumber,
        att_callingpartyalias,
        att_callingpartyname,
        att_deviceName,
        att_faxerror,
        att_faxresult,
        att_faxsessionid,
        att_noanswerexp,
        att_numpages,
        att_protocoltype,
        att_setuptime,
        jobid,
    }
    public enum Columns
    {
        /// <summary>
        /// Positions run from id at 0 to resource at 48. Some pairs are the same words written in a
        /// different case, or with and without an underscore: csid and CSID, callednum and
        /// CALLED_NUM, callingnum and CALLING_NUM, localid and LOCAL_ID. The text from ToString()
        /// differs within each pair, so each name is matched on its own.
        /// </summary>
        id,
        messageId,
        pages,
        recipients,
        fromaddress,
        from,
        error,
        note,
        callednum,
        callingnum,
        retry,
        remoteid,
        localid,
        destinationip,
        number,
        date,
        faxError,
        path,
        CALLED_NUM,
        CALLING_NUM,
        CSID,
        DESTINATION_IP,
        DOWNLOADPATH,
        FaxErrorNum,
        JOBREFERENCE,
        LOCAL_ID,
        attempts,
        csid,
        dial,
        displayname,
        duration,
        email,
        faxErrorText,
        ident,
        msgid,
        price,
        profile,
        requestState,
        responsecode,
        senderMail,
        senderName,
        status,
        time,
        tsid,
        xmlName,
        partId,
        count,
        pagecount,
        resource,
    }
    /// <summary>
    /// Each Description holds the default text for the setting of that name. Flags use "0" and "1",
    /// and lists are comma-separated without dots.
    /// </summary>
    public enum ConfigOptionalNames
    {
        /// <summary>
        /// Positions start here. HTTP_LISTENER_IP is 0, FAX_NUMBER_PREFIX is 19 and fs_0 is 20,
        /// which is why (int)fs_0 is 20 while its Description is "0". Numeric defaults such as "30"
        /// are plain strings and must be parsed by whatever reads them.
        /// </summary>
        [System.ComponentModel.Description("localhost")]
        HTTP_LISTENER_IP,
       
         [System.ComponentModel.Description("")]
        CONVERTER_ORIGINAL_FOLDER,
        [System.ComponentModel.Description("coverpage")]
        COVERPAGE_ATTACHMENT_NAME,
         [System.ComponentModel.Description("fax2mail@dorbevio.com")]
        EMAIL_FROM,
         [System.ComponentModel.Description("Send fax result")]
        SEND_SUCCESS_SUBJECT,
         [System.ComponentModel.Description("Failed to send fax")]
        SEND_FAILED_SUBJECT,
         [System.ComponentModel.Description("30")]
        STORE_DB_DAYS,
         [System.ComponentModel.Description("pdf")]
        FAX_EXTENSION,
         [System.ComponentModel.Description("1")]
        ADD_COVERPAGE,
         [System.ComponentModel.Description("")]
        SMTP_SERVER_UN,
         [System.ComponentModel.Description("")]
        SMTP_SERVER_PASSWORD,
         /// <summary>
         /// SMTP_SERVER_ENABLE_SSL and SMTP_SERVER_USE_DEFAULT_CREDENTIAL are flags whose default
         /// "0" leaves both off.
         /// </summary>
         [System.ComponentModel.Description("0")]
        SMTP_SERVER_ENABLE_SSL,
        [System.ComponentModel.Description("0")]
        SMTP_SERVER_USE_DEFAULT_CREDENTIAL,
        [System.ComponentModel.Description("Administrator")]
        HMAIL_MANAGER_NAME,
        [System.ComponentModel.Description("")]
        HMAIL_MANAGER_PASSWORD,
        /// <summary>
        /// This regular string escapes each backslash, giving the same single backslashes that the
        /// verbatim @ strings further down produce without escaping.
        /// </summary>
        [System.ComponentModel.Description("C:\\temp\\upgrade_neevia.txt")]
        CONVERTER_UPGRADE_FILE,
         [System.ComponentModel.Description("Start to send fax")]
        SEND_INFO_SUBJECT,
         [System.ComponentModel.Description("Preview fax")]
        SEND_PREVIEW_SUBJECT,
         [System.ComponentModel.Description("10")]
        MAX_RECIPIENTS,
         /// <summary>
         /// FaxPrefix further down has the same default but is a separate member, so editing one
         /// Description leaves the other unchanged.
         /// </summary>
         [System.ComponentModel.Description("FAX=")]
        FAX_NUMBER_PREFIX,
          /// <summary>
          /// From here the Descriptions are result codes kept as strings. A member's integer value
          /// is its position, unrelated to that code, so convert via the Description and not via a
          /// cast.
          /// </summary>
          [System.ComponentModel.Description("0")]
        fs_0,
         /// <summary>
         /// fs_1 to fs_9 follow the pattern of fs_0: the name's digit equals the Description, while
         /// the integers run from 21 to 29.
         /// </summary>
         [System.ComponentModel.Description("1")]
        fs_1,
            [System.ComponentModel.Description("2")]
        fs_2,
            [System.ComponentModel.Description("3")]
        fs_3,
            [System.ComponentModel.Description("4")]
        fs_4,
            [System.ComponentModel.Description("5")]
        fs_5,
           [System.ComponentModel.Description("6")]
        fs_6,
           [System.ComponentModel.Description("7")]
        fs_7,
            [System.ComponentModel.Description("8")]
        fs_8,
            [System.ComponentModel.Description("9")]
        fs_9,
        /// <summary>
        /// The codes from 100 upward are also kept as text. unsupported sits at position 30 and has
        /// the Description "100".
        /// </summary>
        [System.ComponentModel.Description("100")]
        unsupported,
        [System.ComponentModel.Description("101")]
        noPermission,
         [System.ComponentModel.Description("102")]
         maxRecipients,
         [System.ComponentModel.Description("103")]
         invalidRecipients,
         [System.ComponentModel.Description("104")]
         noRecipients,
         [System.ComponentModel.Description("105")]
         numberInvalid,
         [System.ComponentModel.Description("106")]
         mergeFailed,
         [System.ComponentModel.Description("107")]
         convertFailed,
         [System.ComponentModel.Description("108")]
         saveAttacmentFailed,
         [System.ComponentModel.Description("109")]
         invalidEmail,
         [System.ComponentModel.Description("111")]
         failed,
         [System.ComponentModel.Description("112")]
         unknown,
         [System.ComponentModel.Description("113")]
         timeout,
         /// <summary>
         /// The three SMTP codes 803 to 805 are declared between 113 and 116, so declaration order
         /// here does not follow code order.
         /// </summary>
         [System.ComponentModel.Description(@"803")]
         smtp_connection_error,
         [System.ComponentModel.Description(@"804")]
         smtp_network_error,
         [System.ComponentModel.Description(@"805")]
         SMTP_SERVER_FAILED,
         /// <summary>
         /// ABORTED, FAIL and UNKNOWN sit near failed and unknown, and UNKNOWN differs from unknown
         /// only in case. The two still carry different codes: unknown is "112" and UNKNOWN is
         /// "118".
         /// </summary>
         [System.ComponentModel.Description(@"116")]
         ABORTED,
         [System.ComponentModel.Description(@"117")]
         FAIL,
         [System.ComponentModel.Description(@"118")]
         UNKNOWN,
         /// <summary>
         /// UNKNOWN_ERROR (119) and ERROR_UNKNOWN (120) are distinct members, told apart only by
         /// word order.
         /// </summary>
         [System.ComponentModel.Description(@"119")]
         UNKNOWN_ERROR,
         [System.ComponentModel.Description(@"120")]
         ERROR_UNKNOWN,
         [System.ComponentModel.Description(@"123")]
         UNEXPECTED_ERROR,
         [System.ComponentModel.Description(@"124")]
         No_Fax,
         [System.ComponentModel.Description(@"125")]
         Canceled_Image_File,
         [System.ComponentModel.Description(@"126")]
         Rejected_Image_File,
         [System.ComponentModel.Description(@"127")]
         No_Image_File,
         [System.ComponentModel.Description(@"128")]
         Corrupt_Image_File,
         [System.ComponentModel.Description(@"129")]
         Failed_Read_Xml_File,
         [System.ComponentModel.Description(@"130")]
         Send_Transmission_Error,
         [System.ComponentModel.Description(@"131")]
         PRINTER_FAILED,
         [System.ComponentModel.Description(@"132")]
         result_un_permited,
         [System.ComponentModel.Description(@"133")]
         ATTACHMENTS_FILE_NAME_LENGTH_ERROR,
         [System.ComponentModel.Description(@"134")]
         CUSTFAX_SKIP_ERROR,
         [System.ComponentModel.Description(@"135")]
         ConvertFailed_MessageComposeOrStirlingIssue,
         [System.ComponentModel.Description(@"136")]
         ConvertFailed_RetryTimout,
         [System.ComponentModel.Description(@"137")]
         DB_ROW_SENDING_MAIL_TIMEOUT,
         [System.ComponentModel.Description(@"138")]
         FOLDER_DIALED_ID_ERROR,
         // The lowest failure code of the fax sender (up to fs_9): M2FHM reports a failed fax's
         // requestState in this range as it is. 0 is what a missing requestState reads as.
         [System.ComponentModel.Description(@"1")]
         FOLDER_READY_ERROR,
         /// <summary>
         /// MASTER_ERROR_BEFORE_CONVERT resumes the run at 140 after FOLDER_READY_ERROR. That
         /// member's Description "1" equals the one on fs_1, so the text "1" on its own maps back
         /// to two members.
         /// </summary>
         [System.ComponentModel.Description(@"140")]
         MASTER_ERROR_BEFORE_CONVERT,
         [System.ComponentModel.Description(@"141")]
         MASTER_ERROR_FAILED_TO_FIND_EMAIL_MESSAGE,
         [System.ComponentModel.Description(@"142")]
         MASTER_ERROR_NOTVALID_REGULAR,
         [System.ComponentModel.Description(@"143")]
         MAX_RECIPIENTS_COUNT_ERROR,
         /// <summary>
         /// MergeFaild (144) and FailedMergeCp (145) are separate from mergeFailed (106) above, and
         /// each name keeps its own code.
         /// </summary>
         [System.ComponentModel.Description(@"144")]
         MergeFaild,
         [System.ComponentModel.Description(@"145")]
         FailedMergeCp,
         [System.ComponentModel.Description(@"146")]
         NO_ATTACHMENTS_ERROR,
         [System.ComponentModel.Description(@"147")]
         NO_PERMISSION_ERROR,
         [System.ComponentModel.Description(@"148")]
         NO_RECIPIENT_ERROR,
         [System.ComponentModel.Description(@"149")]
         RetryErrorNumber,
         [System.ComponentModel.Description(@"150")]
         ValidationFailed,
         [System.ComponentModel.Description(@"151")]
         WrongCalledNumber,
         /// <summary>
         /// ok opens the 200s. SUCCESS and result_ok further down carry the same "200", so three
         /// members share one code, and the Description text alone cannot tell them apart.
         /// </summary>
         [System.ComponentModel.Description("200")]
         ok,
         [System.ComponentModel.Description("201")]
         start,
         [System.ComponentModel.Description("202")]
         sending,
         [System.ComponentModel.Description("203")]
         merge,
         [System.ComponentModel.Description("204")]
         convert,
         /// <summary>
         /// ERROR_MAX_RETRY and ERROR_MAX_PAIR_RETRY take 114 and 115, and the two
         /// ERROR_UNKNOWN_USER members take 121 and 122. All four are declared after the 200s,
         /// although their numbers lie among the earlier failure codes.
         /// </summary>
         [System.ComponentModel.Description("114")]
         ERROR_MAX_RETRY,
         [System.ComponentModel.Description("115")]
         ERROR_MAX_PAIR_RETRY,
         [System.ComponentModel.Description("121")]
         ERROR_UNKNOWN_USER,
         [System.ComponentModel.Description("122")]
         ERROR_UNKNOWN_USER_HTTP,
         /// <summary>
         /// The 250s form their own band, from ERROR_TO_ADMIN at 250 to ERROR_PRINT_FAILED at 256.
         /// </summary>
         [System.ComponentModel.Description("250")]
         ERROR_TO_ADMIN,
         [System.ComponentModel.Description("251")]
         ERROR_TO_RETRY,
         [System.ComponentModel.Description("252")]
         ERROR_TO_FAILED,
         [System.ComponentModel.Description("253")]
         ERROR_TO_UNKNOWN,
         [System.ComponentModel.Description("254")]
         ERROR_NO_PRINTER,
         [System.ComponentModel.Description("255")]
         ERROR_PRINT_NO_FILE,
         [System.ComponentModel.Description("256")]
         ERROR_PRINT_FAILED,
         /// <summary>
         /// ERROR_SMTP_DOWN and ERROR_SMTP take 801 and 802, just below the 803 to 805 SMTP codes
         /// declared earlier.
         /// </summary>
         [System.ComponentModel.Description("801")]
         ERROR_SMTP_DOWN,
         [System.ComponentModel.Description("802")]
         ERROR_SMTP,
         [System.ComponentModel.Description(@"200")]
         SUCCESS,
         [System.ComponentModel.Description(@"200")]
         result_ok,
         /// <summary>
         /// ValuesOk through status_retry_search_pair run without gaps from 205 to 216.
         /// </summary>
         [System.ComponentModel.Description(@"205")]
         ValuesOk,
         [System.ComponentModel.Description(@"206")]
         ConvertFinish,
         [System.ComponentModel.Description(@"207")]
         NoError_MergedCoverPage,
         [System.ComponentModel.Description(@"208")]
         FaxOutParentImageMergeDoneSendingAsSimple,
         [System.ComponentModel.Description(@"209")]
         SEND_BUSY,
         [System.ComponentModel.Description(@"210")]
         SEND_PENDING,
         [System.ComponentModel.Description(@"211")]
         EMAIL_IN_SEND,
         [System.ComponentModel.Description(@"212")]
         status_doing_handle,
         [System.ComponentModel.Description(@"213")]
         status_doing_retry,
         [System.ComponentModel.Description(@"214")]
         status_ready_to_send,
         [System.ComponentModel.Description(@"215")]
         status_retry_handle,
         [System.ComponentModel.Description(@"216")]
         status_retry_search_pair,
         /// <summary>
         /// The Description of retrying, "911", lies outside every other band in this enum.
         /// </summary>
         [System.ComponentModel.Description("911")]
         retrying,
         /// <summary>
         /// Unlike the codes around it, this Description is message text, not a number.
         /// </summary>
         [System.ComponentModel.Description("Fax successfully sent to printer")]
         ERROR_PRINT_OK,
         /// <summary>
         /// The unit is in the name; the other timeout defaults here carry no unit, which is set by
         /// the code that reads them.
         /// </summary>
         [System.ComponentModel.Description("24")]
         HMAIL_REMOVE_OLD_AFTER_HOURS,
         /// <summary>
         /// SEND_EMAIL_CONFIRMATION is a flag that starts at "0", which is off.
         /// </summary>
         [System.ComponentModel.Description("0")]
         SEND_EMAIL_CONFIRMATION,
         /// <summary>
         /// The template paths are verbatim strings, so each backslash stays a single character in
         /// the path.
         /// </summary>
         [System.ComponentModel.Description(@"C:\F2MAdmin\templates\info.htm")]
         INFO_PAGE_PATH,
         [System.ComponentModel.Description(@"C:\F2MAdmin\templates\preview.htm")]
         PREVIEW_PAGE_PATH,
         /// <summary>
         /// A .NET custom format: 24-hour time first, then day/month/year.
         /// </summary>
         [System.ComponentModel.Description(@"HH:mm dd/MM/yyyy")]
         EMAIL_DATETIME_FORMAT,
         [System.ComponentModel.Description(@"999999")]
         EMAIL_PREVIEW_NUMBER,
         [System.ComponentModel.Description(@"1")]
         SEND_NUMBER_SUBJECT_ADD_PRE_SYMBOL,
         /// <summary>
         /// %NUMBER% is replaced by the destination number.
         /// </summary>
         [System.ComponentModel.Description(@"Fax to %NUMBER% sent successfully")]
         SEND_NUMBER_SUCCESS_SUBJECT,
         /// <summary>
         /// This differs from the success subject only in its last words, and both hold one
         /// %NUMBER% token.
         /// </summary>
         [System.ComponentModel.Description(@"Fax to %NUMBER% sent failed")]
         SEND_NUMBER_FAILED_SUBJECT,
         /// <summary>
         /// The default ends in a colon followed by a space, and that trailing space is part of the
         /// text.
         /// </summary>
         [System.ComponentModel.Description(@"Fax to Multi destinations result: ")]
         SEND_MULTI_NUMBER_SUBJECT,
         /// <summary>
         /// A per-destination part of the multi-destination subject; %NUMBER% is replaced as above.
         /// </summary>
         [System.ComponentModel.Description(@"(success) %NUMBER%")]
         SEND_MULTI_NUMBER_SUBJECT_OK_FORMAT,
         [System.ComponentModel.Description(@"(failed) %NUMBER%")]
         SEND_MULTI_NUMBER_SUBJECT_FAILED_FORMAT,
         [System.ComponentModel.Description(@"1")]
         SEND_DISPLAY_REMOTEID,
         [System.ComponentModel.Description(@"1")]
         EMAIL_OUT_APPEND_REAL_SUBJECT,
        /// <summary>
        /// EMAIL_OUT_APPEND_REAL_SUBJECT above defaults to on, while this _SYMBOL companion
        /// defaults to off.
        /// </summary>
        [System.ComponentModel.Description(@"0")]
         EMAIL_OUT_APPEND_REAL_SUBJECT_SYMBOL,
         /// <summary>
         /// RETRY_COUNT defaults to 8, and RETRY_TIMEOUT and RECOVERY_TIMEOUT to 30 and 60. No unit
         /// appears in these names.
         /// </summary>
         [System.ComponentModel.Description(@"8")]
         RETRY_COUNT,
         [System.ComponentModel.Description(@"30")]
         RETRY_TIMEOUT,
         [System.ComponentModel.Description(@"60")]
         RECOVERY_TIMEOUT,
         /// <summary>
         /// EMAIL_FROM_DISPLAY_NAME, EMAIL_SUBJECT and SUBJECT further down share the same default
         /// text but remain separate settings.
         /// </summary>
         [System.ComponentModel.Description(@"Fax to email service")]
         EMAIL_FROM_DISPLAY_NAME,
        [System.ComponentModel.Description(@"Fax to email service")]
         EMAIL_SUBJECT,
         [System.ComponentModel.Description(@"Fax to email service: invalid fax details.")]
         EMAIL_ADMIN_SUBJECT,
             /// <summary>
             /// Tokens of the form %PH_name% match members of PlaceHolders.
             /// </summary>
             [System.ComponentModel.Description("Hello %PH_DISPLAYNAME%. \r\nThis fax has been received from: %PH_from% on %PH_pages% page(s).")]
         EMAIL_BODY,
        /// <summary>
        /// This is a regular string, so \r\n becomes a CR LF line break, just as in EMAIL_BODY. A
        /// verbatim @ string would keep those four characters literally.
        /// </summary>
        [System.ComponentModel.Description("Hello Administrator. \r\nThis failed to send fax has been received from: %PH_from% to %PH_to, on %PH_pages% page(s)")]
         EMAIL_ADMIN_BODY,
        [System.ComponentModel.Description(@"Administrator")]
        DEFAULT_SYSTEM_NAME,
         /// <summary>
         /// Attachment names come from the same %PH_...% tokens, so the result depends on the
         /// sender, destination and id values.
         /// </summary>
         [System.ComponentModel.Description(@"%PH_from%_%PH_to%_%PH_id%")]
         FAX_ATTACHMENT_NAME,
         [System.ComponentModel.Description(@"100")]
         FAX_SEARCH_PAIR,
         /// <summary>
         /// USE_CONVERTER is a flag that starts off at "0".
         /// </summary>
         [System.ComponentModel.Description(@"0")]
         USE_CONVERTER,
         /// <summary>
         /// Printer messages use their own tokens, %PRINTERNAME%, %PRINTERSTATUS% and
         /// %PRINTERERROR%, not PlaceHolders members.
         /// </summary>
         [System.ComponentModel.Description(@"Printer has a problem: %PRINTERNAME%.")]
         EMAIL_PRINT_PROBLEM_SUBJECT,
         [System.ComponentModel.Description(@"Successful sent a fax to printer: %PRINTERNAME%. But the printer has a problem: Printer Status: %PRINTERSTATUS%. Detected error state: %PRINTERERROR%.")]
         EMAIL_PRINT_PROBLEM_BODY,
         [System.ComponentModel.Description(@"Failed to send the fax to printer: %PRINTERNAME%.")]
         EMAIL_PRINT_FAILED_SUBJECT,
         [System.ComponentModel.Description(@"The system was unable to send a fax to a printer (%PRINTERNAME%) for a reason - Printer Status: %PRINTERSTATUS%. Detected error state: %PRINTERERROR%.")]
         EMAIL_PRINT_FAILED_BODY,
        [System.ComponentModel.Description(@"The system was unable to send a fax to a printer (%PRINTERNAME%) for a reason - Printer Status: %PRINTERSTATUS%.Detected error state: %PRINTERERROR%. Please fix the printer problem.")]
         EMAIL_PRINT_FAILED_BODY_ADMIN,
         /// <summary>
         /// CLEAN_UP_PAGE and ROTATE_PAGE are flags, each followed by a comma-separated list of
         /// extensions. Both lists hold jpg, jpeg, pdf, tif, tiff and png, and only the rotate list
         /// adds doc, docx and txt.
         /// </summary>
         [System.ComponentModel.Description(@"1")]
         CLEAN_UP_PAGE,
         [System.ComponentModel.Description(@"jpg,jpeg,pdf,tif,tiff,png")]
         CLEAN_UP_PAGE_IMAGES,
         /// <summary>
         /// CLEAN_UP_PAGE_OFFSET, ROTATION_OFFSET and ConvertTextCleanerOffsetAwakePixels all
         /// default to "4" but are read as separate settings.
         /// </summary>
         [System.ComponentModel.Description(@"4")]
         CLEAN_UP_PAGE_OFFSET,
         [System.ComponentModel.Description(@"1")]
         ROTATE_PAGE,
         [System.ComponentModel.Description(@"jpg,jpeg,pdf,tif,tiff,png,doc,docx,txt")]
         ROTATE_PAGE_IMAGES,
         /// <summary>
         /// DELETE_FOLDERS_WAKEUP_HOUR names its unit, an hour, and defaults to 1.
         /// </summary>
         [System.ComponentModel.Description(@"1")]
         DELETE_FOLDERS_WAKEUP_HOUR,
         [System.ComponentModel.Description("")]
         TEST_FAXSENDER_DESTINATION_IP,
         [System.ComponentModel.Description(@"5060")]
         TEST_FAXSENDER_DESTINATION_PORT,
         [System.ComponentModel.Description(@"3600")]
         CHECK_DEFAULT_PRINTER_TIMEOUT,
         [System.ComponentModel.Description(@"C:\F2MAdmin\templates\emptybody.txt")]
         EMAIL_BODY_EMPTY_INNER_TEXT_FILE_PATH,

         /// <summary>
         /// SEND_EMAIL_TIMEOUT shares its default of 60 with EMAIL_QUEUE_ATIMER and
         /// TIMER_TIMEOUT_EMAIL. SEND_EMAIL_MAX_COUNT shares its default of 5 with
         /// EMAIL_QUEUE_ATTEMPTS. Each is edited on its own.
         /// </summary>
         [System.ComponentModel.Description(@"60")]
         SEND_EMAIL_TIMEOUT,
         [System.ComponentModel.Description(@"5")]
         SEND_EMAIL_MAX_COUNT,
         [System.ComponentModel.Description(@"9434")]
         FAX_RECEIVER_HTTP_PORT,
         /// <summary>
         /// HTTP_REQUEST_TIMEOUT_SECONDS, like M2F_LOG_FILENAME_TIMEOUT_MINUTES below, states its
         /// unit in the name.
         /// </summary>
         [System.ComponentModel.Description(@"10")]
         HTTP_REQUEST_TIMEOUT_SECONDS,
         [System.ComponentModel.Description(@"Fax")]
         COMPANY_NAME,
         [System.ComponentModel.Description(@"0")]
         WATCHDOG_SEND_TESTCALL_EMAIL,
         /// <summary>
         /// The log path is a verbatim string, so its backslashes need no escaping.
         /// </summary>
         [System.ComponentModel.Description(@"C:\F2MAdmin\log\M2F\m2fhm.log")]
         M2F_LOG_FILENAME,
         [System.ComponentModel.Description("20")]
         M2F_LOG_FILENAME_TIMEOUT_MINUTES,
         [System.ComponentModel.Description("M2FHM")]
         M2F_SERVICE_NAME,
         [System.ComponentModel.Description("http://localhost:8862/api/alarms")]
         ALARMS_REST_URL,
         /// <summary>
         /// Alarm texts use ###NAME### tokens instead of the %...% style, so each text needs the
         /// replacement that matches its token style.
         /// </summary>
         [System.ComponentModel.Description("Fax converter engine failed to convert file. Filename: ###FAX_OUT_FILENAME###.")]
         ALARM_FAILED_CONVERT_ERR,
         /// <summary>
         /// Both this text and the merge text below use the ###FAX_OUT_FROM### token, and only the
         /// merge text adds ###FAX_OUT_TO###.
         /// </summary>
         [System.ComponentModel.Description("###FAX_OUT_FROM### is not a user in the system.")]
         ALARM_IS_NOT_SYSTEM_USER_ERR,
         [System.ComponentModel.Description("System failed to merge email converted attachments. User ###FAX_OUT_FROM### destination ###FAX_OUT_TO###.")]
         ALARM_FAILED_MERGE_ERR,
         [System.ComponentModel.Description(@"localhost")]
         HOST_NAME,
         [System.ComponentModel.Description(@"")]
         COMPANY_LOGO_URL,
         [System.ComponentModel.Description(@"Fax to email service")]
         SUBJECT,
         [System.ComponentModel.Description(@"")]
         ATTACHMENT_NAME,
         /// <summary>
         /// ATTACHMENT_NAME_FORMAT repeats the FAX_ATTACHMENT_NAME default token for token, and
         /// ATTACHMENT_EXTENSION repeats FAX_EXTENSION.
         /// </summary>
         [System.ComponentModel.Description(@"%PH_from%_%PH_to%_%PH_id%")]
         ATTACHMENT_NAME_FORMAT,
         [System.ComponentModel.Description(@"pdf")]
         ATTACHMENT_EXTENSION,
         [System.ComponentModel.Description(@"60")]
         SMTP_RECOVERY_TIMER_TIMEOUT,
         [System.ComponentModel.Description(@"60")]
         EMAIL_QUEUE_ATIMER,
         [System.ComponentModel.Description(@"5")]
         EMAIL_QUEUE_ATTEMPTS,
         [System.ComponentModel.Description(@"60")]
         TIMER_TIMEOUT_EMAIL,
         /// <summary>
         /// SUBJECT_OK and SUBJECT_FAILED carry the same defaults as SEND_SUCCESS_SUBJECT and
         /// SEND_FAILED_SUBJECT.
         /// </summary>
         [System.ComponentModel.Description(@"Send fax result")]
         SUBJECT_OK,
         [System.ComponentModel.Description(@"Failed to send fax")]
         SUBJECT_FAILED,
         [System.ComponentModel.Description(@"0")]
         SEND_EMAIL_INFO,
         [System.ComponentModel.Description(@"fax2mail@dorbevio.com")]
         SEND_FROM,
         [System.ComponentModel.Description(@"FAX=")]
         FaxPrefix,
         /// <summary>
         /// FAX_RECEIVERS repeats the "10" of MAX_RECIPIENTS. COVERPAGE_ISADD and COVERPAGE_NAME
         /// repeat ADD_COVERPAGE and COVERPAGE_ATTACHMENT_NAME.
         /// </summary>
         [System.ComponentModel.Description(@"10")]
         FAX_RECEIVERS,
         [System.ComponentModel.Description(@"1")]
         COVERPAGE_ISADD,
         [System.ComponentModel.Description(@"coverpage")]
         COVERPAGE_NAME,
         [System.ComponentModel.Description(@"")]
         HMAIL_FILE_HTML_BODY,
         [System.ComponentModel.Description(@"")]
         IMAGE_PATH,
         [System.ComponentModel.Description(@"")]
         SUPPORT_MAIL,
         [System.ComponentModel.Description(@"30")]
         RESOURCE_CYCLE,
         [System.ComponentModel.Description(@"")]
         DELETE_MESSAGES_OLDER_AFTER,
         /// <summary>
         /// NO_TIFF_SUBJECT has the same text as SEND_NUMBER_SUCCESS_SUBJECT, including its
         /// %NUMBER% token.
         /// </summary>
         [System.ComponentModel.Description(@"Fax to %NUMBER% sent successfully")]
         NO_TIFF_SUBJECT,
         [System.ComponentModel.Description(@"Failed to convert the e-mail to fax")]
         NO_TIFF_CONVERT_SUBJECT,
         [System.ComponentModel.Description(@"Invalid phone number")]
         INVALID_PHONE_ERROR_MESSAGE,
         /// <summary>
         /// CLEANUP_TEXT_JOB and ROTATE_JOB are flags that default to on.
         /// </summary>
         [System.ComponentModel.Description(@"1")]
         CLEANUP_TEXT_JOB,
         [System.ComponentModel.Description(@"1")]
         ROTATE_JOB,
         [System.ComponentModel.Description(@"")]
         ROTATE_NET_32,
         [System.ComponentModel.Description(@"")]
         ROTATE_NET_64,
         [System.ComponentModel.Description(@"4")]
         ROTATION_OFFSET,
         [System.ComponentModel.Description(@"")]
         ConvertTextCleanerIn,
         [System.ComponentModel.Description(@"4")]
         ConvertTextCleanerOffsetAwakePixels,
         /// <summary>
         /// WorkWithConvertTextCleaner is the last member and has no trailing comma, so a new
         /// member after it needs a comma added here first.
         /// </summary>
         [System.ComponentModel.Description(@"0")]
         WorkWithConvertTextCleaner

    }
    /// <summary>
    /// The members take positions 0 to 7. log_archive_file_name here is spelled differently from
    /// log_arc_file_name in NlogNames, so text from one enum does not match the other.
    /// </summary>
    public enum DllInitRequiredArgs
    {
        exe_path,
        name_space,
        log_file_name,
        log_archive_file_name,
        log_file_target,
        level,
        alarm_name,
        start_log_name

    }
    public enum EmailEventState
    {
        /// <summary>
        /// OK is fixed at 0 and the rest follow as 1 to 3, so ABORTED is 3.
        /// </summary>
        OK=0,
        FAILED,
        RETRYING,
        ABORTED,
    }
    /// <summary>
    /// This delegate has the usual (sender, args) shape but is its own delegate type, so it cannot
    /// be assigned to or from EventHandler&lt;T&gt;.
    /// </summary>
    public delegate void EmailSentHandler(object o, EmailSentEventArgs e);
    /// <summary>
    /// Names match JsonElements, but JsonElements starts with FilePath, so each shared name is one
    /// higher there. Map between the two by name.
    /// </summary>
    public enum FaxElements
    {
        /// <summary>
        /// Error and error, Result and result, and PAGES and pages are separate members that differ
        /// only in case.
        /// </summary>
        retry,
        locked,
        search_pair,
        note,
        result,
        error,
        faxinfo,
        callednum,
        callingnum,
        callingname,
        remoteid,
        pages,
        email,
        displayname,
        path,
        web_loaded,
        printer,
        attach_path,
        valid_result,
        ARCHIVE_FILE,
        ArchiveUrlDest,
        CallerID,
        Code,
        CommunicationSid,
        ERROR_ID,
        ERROR_OCCURED,
        Error,
        ErrorOk,
        From,
        ID,
        LastFaxStatus,
        LastStatus,
        MESSAGE,
        NONE,
        ORIGINATING_ADDRESS,
        ORIGINATING_NAME,
        PAGES,
        RECEIVER,
        Result,
        ResultDetails,
        RetryCounter,
        RetryFileSearching,
        RetryHandle,
        SenderName,
        ServiceNodes,
        Status,
    }
    /// <summary>
    /// Names carry no leading dot, so ToString() yields "pdf", the same form as the FAX_EXTENSION
    /// default.
    /// </summary>
    public enum FaxExtensions
    {
        /// <summary>
        /// tif and Tif (1 and 7), and xml and XML (3 and 8), are distinct members, so ToString()
        /// keeps each one's case.
        /// </summary>
        tiff=0,
        tif=1,
        pdf=2,
        xml =3,
        txt = 4,
        eml = 5,
        METAFILE = 6,
        Tif = 7,
        XML = 8,
        cfg = 9,
    }
    public enum FaxServices
    {
        /// <summary>
        /// FaxOut through DiffusionConverterService take the values 0 to 5.
        /// </summary>
        FaxOut,
        FaxIn,
        FaxWatchdog,
        FaxEmailSender,
        HMailServer,
        DiffusionConverterService,
        /// <summary>
        /// The aliases reuse existing values. F2MFaxXMLRPCServer is 1, the same as FaxIn, and
        /// FaxManagerM2F is 4, the same as HMailServer. Equal values compare equal, and ToString()
        /// on such a value may return either name.
        /// </summary>
        F2MFaxXMLRPCServer = FaxIn,
        FaxManagerM2F = HMailServer,
    }
    public enum FileLocation1
    {
        /// <summary>
        /// The members take the values 0 to 3 in declared order.
        /// </summary>
        FilePath,
        Root_IdFileName,
        Root_SubFoldId_IdFileName,
        Root_SubFoldId_SubFoldNumber_IdNumberFileName
    }
    /// <summary>
    /// Members are prefixed with an underscore because identifiers cannot start with a digit. Each
    /// value equals its number, so an int cast gives the code.
    /// </summary>
    public enum HttpError
    {
        /// <summary>
        /// Declaration order is not numeric order, and that is harmless because every value is
        /// explicit.
        /// </summary>
        _200 = 200,
        _405 = 405, //not found method

        _400 = 400, //Bad Request
        _424 = 424, // Failed dependency
        _408 = 408, //Request Time-out
        _403 = 403, //Forbidden
        _503 = 503, // service not available
        /// <summary>
        /// _1068 lies outside the three-digit HTTP range, yet it still casts to 1068.
        /// </summary>
        _1068 = 1068,
    }
    public enum HttpFolders
    {
        web_admin_api_ip,
        web_admin_api_port,
        web_admin_sub_name,
        web_service_sub_name

    }
    public enum HttpMethods
    {
        /// <summary>
        /// ToString() gives "GET" and "POST", the upper-case method tokens of HTTP.
        /// </summary>
        GET,
        POST
    }
    /// <summary>
    /// DeleteId receives its id as object, so implementers get the key untyped. AddToLict takes no
    /// arguments and returns nothing.
    /// </summary>
    public interface IListInstnceCleaner
    {
        void DeleteId(object id);
        void AddToLict();
    }
    public enum IniKeys
    {
        /// <summary>
        /// inFolder and outFolder are different key texts from In and Out.
        /// </summary>
        inFolder,
        outFolder,
        In,
        Out,
        RX_ID,
        TX_ID,
    }
    public enum IniSections
    {
        Neevia,
        Common,
        SERVER_BUILD_NUMBER,
    }

    /// <summary>
    /// Like EmailSentHandler, this is a separate delegate type with a (sender, args) shape and
    /// JsonChangedEventArgs as its argument.
    /// </summary>
    public delegate void JsonChangedEventHandler(object o, JsonChangedEventArgs e);
    public enum JsonElements
    {
        /// <summary>
        /// Positions run from FilePath at 0 to ID at 33, and id at 29 is a separate member. from is
        /// only a contextual keyword, so it is valid as an identifier here.
        /// </summary>
        FilePath,
        retry,
        locked,
        search_pair,
        note,
        result,
        error,
        faxinfo,
        callednum,
        callingnum,
        callingname,
        remoteid,
        pages,
        email,
        displayname,
        path,
        web_loaded,
        printer,
        attach_path,
        valid_result,
        date,
        number,
        destinationip,
        localid,
        from, 
        fromaddress,
        faxError,
        recipients,
        messageId,
        id,
        headers,
        port,
        FAX_DURATION,
        ID,
    }
    public enum LoadEnum
    {
        /// <summary>
        /// The stages are numbered 0 to 7 in declared order, so inserting a stage shifts every
        /// later value.
        /// </summary>
        STARTING,
        HTTP,
        RUNNING,
        CONFIG,
        SMTP,
        HMAIL,
        CONVERTER,
        FINISHED
    }
    /// <summary>
    /// Handlers of this delegate receive an ALoadEventArgs as their second argument.
    /// </summary>
    public delegate void LoadEventHandler(object o, ALoadEventArgs e);
    public enum Methods
    {
        /// <summary>
        /// getLogLevels differs from getLogLevel only by its final s. status is all lower case,
        /// unlike getStatus.
        /// </summary>
        getStatus,
        getRoot,
        setLogLevel,
        getLogLevel,
        getLogLevels,
        getSystemInfo,
        status,
    }
    public enum NlogNames
    {
        log_file_name,
        log_arc_file_name,
        log_file_target

    }
    public enum NlogXmlElements
    {
        /// <summary>
        /// The names follow NLog's configuration XML: nlog, variable, targets, target, rules and
        /// logger for elements, and name, minlevel and writeTo for attributes. ToString() gives
        /// them with their exact case.
        /// </summary>
        nlog,
        variable,
        targets,
        target,
        rules,
        rule,
        logger,
        
        name,
        minlevel,
        writeTo,
       

    }
    /// <summary>
    /// Each name is used inside templates wrapped in percent signs, as %PH_from%. Renaming a member
    /// breaks templates that use the old name.
    /// </summary>
    public enum PlaceHolders
    {
        /// <summary>
        /// PH_from at 10 and PH_FROM at 37 are separate members, as are PH_date at 3 and PH_DATE at
        /// 35.
        /// </summary>
        PH_company_name,
        PH_company_href,
        PH_service_name,
        PH_date,
        PH_subject,
        PH_pages,
        PH_to_fax,
        PH_to,
        PH_id,
        PH_faxid,
        PH_from,
        PH_from_fax,
        PH_body,
        PH_from_number,
        PH_user,
        PH_result_error,
        PH_result_trs,
        PH_remoteid,
        PH_path,
        PH_error,
        PH_save_archive,
        PH_xml,
        PH_ready,
        PH_callednum,
        /// <summary>
        /// The members from ATTACHMENT to sentfrom lack the PH_ prefix, so their names do not have
        /// the %PH_...% form.
        /// </summary>
        ATTACHMENT,
        BODY_DATA,
        COUNT_PAGES,
        CREATION_TIME,
        DATETIME,
        ERROR,
        FAX_ID,
        FROM,
        FROM_ARCHIVE,
        FROM_NAME,
        FROM_TARGET,
        PH_DATE,
        /// <summary>
        /// The EMAIL_BODY default uses this member's name, as %PH_DISPLAYNAME%.
        /// </summary>
        PH_DISPLAYNAME,
        PH_FROM,
        PH_FROM_FAX,
        PH_FROM_NUMBER,
        PH_METADATA,
        PH_PAGES_COUNT,
        PH_RESULTS,
        PH_TIME,
        PH_TO_FAX,
        PRINTED_NUMBER,
        SAVED_FILES,
        SERVICE_INPUT,
        STATUS,
        SUBJECT,
        TO,
        TO_FAX,
        TO_NUMBER,
        TO_TARGET,
        fromname,
        sentfrom,
        /// <summary>
        /// PH_company_logo is last at 56, apart from the other PH_company_ names. Adding members at
        /// the end keeps every earlier value.
        /// </summary>
        PH_company_logo,
    }
    public enum PrintResultCode
    {
        /// <summary>
        /// OK is 0 and SUCCESS is 6. They are different values, so a test for one does not match
        /// the other.
        /// </summary>
        OK=0,
        FAILED,
        NO_PRINTER,
        PRINT_NO_FILE,
        BUSY,
        PENDING,
        SUCCESS,
    }
    



    public enum XmlElements
    {
        /// <summary>
        /// Several members share a line, but positions still count across lines. uptime and upTime,
        /// status and STATUS, and version and VERSION are distinct names. StatusBase.GetAsArray
        /// uses the lower-case serviceName, version, startTime, uptime, privateMemory, workingSet,
        /// threads and handles as keys.
        /// </summary>
        rsp, stat, code, msg, err, data, status, state, result, item, value, root, name, level,
        serviceName, statusByName, version, dllVersion, uptime, upTime, startTime, workingSet, privateMemory,
        threads, handles, processor, processorName, systemDirectory, userName, userDomainName, machineName,
        hostName, ip, isNetworkAvailable, osVersion, operatingSystem, computerSystem, general, mem, wrkMem,
        f2m, hash, printerName, playable, playableStatus,
        VERSION, DLL_VERSION, UPTIME, STARTTIME, STATE, STATUS, INFO_WORKING_SET, INFO_PRIVATE_MEMORY, INFO_THREADS, INFO_HANDLE
    }
    /// <summary>
    /// Values of the stat attribute of an rsp answer.
    /// </summary>
    public enum XmlStatus
    {
        /// <summary>
        /// ok is 0 and fail is 1, and ToString() gives "ok" and "fail" as written.
        /// </summary>
        ok,
        fail,
        VERSION,
        VERSION_0
    }
    /// <summary>
    /// Query string names of the HTTP control API and of the web admin requests.
    /// </summary>
    public enum RequestParameters
    {
        method,
        serviceName,
        logLevel,
        printerName,
        hash,
        phone,
        error
    }
    public enum ServiceFolders
    {
        /// <summary>
        /// faxes and Faces-style pairs aside, faxes and Faxes, and ready and Ready, are distinct
        /// members. On Windows, paths are normally compared without regard to case, so folder names
        /// built from such a pair can point to the same folder.
        /// </summary>
        service,
        faxes,
        email,
        json,
        ready,
        temp,
        logs,
        archive,
        Faxes,
        Ready,
        Failed,
        Retry,
        Unknown,
        Trash
    }
    public enum ServiceNames
    {
        /// <summary>
        /// FaxOut and FaxIn are 0 and 1 here, as in FaxServices. The two enums are still distinct
        /// types, so converting between them takes a cast or a lookup by name.
        /// </summary>
        FaxOut,
        FaxIn,
        Regular,
        NORMAL
    }
    public enum SendLevel
    {
        /// <summary>
        /// Normal to Cdr take the values 0 to 4.
        /// </summary>
        Normal,
        Process,
        Final,
        Status,
        Cdr
    }
    /// <summary>
    /// Who an e-mail goes to.
    /// </summary>
    public enum Send2
    {
        User,
        Admin,
        SourceAddress,
        INBOX_ONLY
    }
    public enum ServiceControlAction
    {
        /// <summary>
        /// ToString() gives the lower-case "start", "stop" and "restart".
        /// </summary>
        start,
        stop,
        restart
    }
    /// <summary>
    /// The method names of the web admin and fax receiver HTTP APIs, sent as ?method=name.
    /// </summary>
    public enum RequestMethods
    {
        /// <summary>
        /// Spellings vary: getuser and getlicense are all lower case, faxServiceGetConfig is camel
        /// case and update_fax_out_status uses underscores. ToString() returns each exactly as
        /// written.
        /// </summary>
        faxServiceGetConfig,
        getWatchServiceConfig,
        getHMailServerConfig,
        getuser,
        validateFaxSender,
        faxstatus,
        getlicense,
        getFaxDetails,
        getDeleteInfo,
        deletefaxout,
        deletefaxoutchild,
        faxsendstart,
        faxreceivefail,
        stopreceive,
        m2fStatus,
        testSendFaxResult,
        update_fax_out_status
    }
    /// <summary>
    /// WMI Win32_Printer PrinterStatus values; Ok stands for a printer with nothing to report.
    /// </summary>
    public enum PrinterStatus
    {
        /// <summary>
        /// Explicit values let a raw status number be cast straight to a member, so 3 becomes Idle.
        /// A number with no member, such as 9, still casts, but ToString() then returns "9".
        /// </summary>
        Ok = 0,
        Other = 1,
        Unknown = 2,
        Idle = 3,
        Printing = 4,
        WarmingUp = 5,
        StoppedPrinting = 6,
        Offline = 7,
        Deleting = 8
    }
    /// <summary>
    /// WMI Win32_Printer DetectedErrorState values; above No_Error the printer has a problem.
    /// </summary>
    public enum PrinterDetectedErrorState
    {
        /// <summary>
        /// Unknown (0) and Other (1) also lie below No_Error, so "above No_Error" excludes them.
        /// Jammed at 8 is one of the problem values.
        /// </summary>
        Unknown = 0,
        Other = 1,
        No_Error = 2,
        Low_Paper = 3,
        No_Paper = 4,
        Low_Toner = 5,
        No_Toner = 6,
        Door_Open = 7,
        Jammed = 8,
        Offline = 9,
        Service_Requested = 10,
        Output_Bin_Full = 11,
        NotAvailable = 12
    }
    /// <summary>
    /// WMI classes read for the system information.
    /// </summary>
    public enum Win32SystemInfo
    {
        /// <summary>
        /// The names match the WMI class names exactly, underscores included, so ToString() yields
        /// the class name with no mapping.
        /// </summary>
        Win32_Processor,
        Win32_OperatingSystem,
        Win32_ComputerSystem
    }
}
