namespace FaxAlarmsManager
{
    /// <summary>
    /// Error codes
    /// </summary>
    public class ErrorCodes
    {
        /// <summary>
        /// 0x0000 -- success with no warnings.
        /// </summary>
        public static int Success = 0x0000;

        /// <summary>
        /// internet error!, cannot access database.
        /// </summary>
        public static int DBFailure = 0x0001;

        /// <summary>
        /// session expired, cannot access session instance, call return this error code.
        /// </summary>
        public static int SessionExpired = 0x0002;

        /// <summary>
        /// data is not able to be empty.
        /// </summary>
        public static int EmptyData = 0x0003;

        /// <summary>
        /// data size has been out of limit.
        /// for example, database maximum record is 100.
        /// when out of 100 record(id: 0--99), new record's return this error code.
        /// </summary>
        public static int ExceedSizeLimit = 0x0004;

        /// <summary>
        /// AD (Active Directory) domain already exists.
        /// </summary>
        public static int AlreadyExists = 0x0005;

        /// <summary>
        /// There were more than one AD domain or one AD domain has more than one same name group.
        /// This error defined for removing.
        /// </summary>
        public static int DataAmbiguous = 0x0006;

        /// <summary>
        /// (AD) domain role still in use now. Could not remove.
        /// </summary>
        public static int InUse = 0x0007;

        /// <summary>
        /// Invalid string found in (AD) domain name/type
        /// or, some one has already make the UUID the same as you, need change UUID for recreating session.
        /// </summary>
        public static int InvalidCharacters = 0x0008;

        /// <summary>
        /// Trying to initialize already initialized components.
        /// </summary>
        public static int AlreadyRunning = 0x0009;

        /// <summary>
        /// Invalid usename or password.
        /// </summary>
        public static int InvalidLogin = 0x000B;

        /// <summary>
        /// These codes are public static fields, not constants, so they cannot be used as case
        /// labels and can be reassigned at run time. 0x000A is not assigned.
        /// </summary>
        public static int InvalidPrivilege = 0x000C;

        /// <summary>
        /// 0x000E is not assigned. The next code is 0x000F.
        /// </summary>
        public static int BusyTaskTime = 0x000D;

        /// <summary>
        /// Lync server is shut down.
        /// </summary>
        public static int LyncUnavailable = 0x000F;

        /// <summary>
        /// From here the codes run from 0x0010 to 0x0018 without gaps.
        /// </summary>
        public static int ActionFailed = 0x0010;

        public static int SaveConfigFailed = 0x0011;

        public static int PowerShellCallFailed = 0x0012;

        public static int CmdShellCallFailed = 0x0013;

        public static int InvalidDateFormat = 0x0014;

        public static int MissingInstallFile = 0x0015;

        public static int InvalidTimeZone = 0x0016;

        public static int AlreadySynchronizing = 0x0017;

        public static int RequestTimeOut = 0x0018;

        /// <summary>
        /// 0x00CC is 204 decimal, the HTTP No Content status number. It lies outside the sequential
        /// range above.
        /// </summary>
        public static int NoContent = 0x00CC;

        /// <summary>
        /// 0x0194 is 404 decimal, the HTTP Not Found status number.
        /// </summary>
        public static int NotFound = 0x0194;

        /// <summary>
        /// Invalid type
        /// </summary>
        public static int InvalidFormat = 0x01F7;
    }
}
