using System;
using System.Data.SQLite;

using Ionic.Zip;

using ServiceStack;
using ServiceStack.Logging;
using ServiceStack.ServiceInterface;
using ServiceStack.ServiceInterface.ServiceModel;
using ServiceStack.OrmLite;

using Ivr.ServiceInterface;
using Ivr.ServiceModel;
using Ivr.Common;

namespace Ivr.DbServices
{
    /// <summary>
    /// Exception to be used when the continuation of the service makes sense even if an error is encountered.
    /// </summary>
    public class RecoveryFailedButContinueException : System.Exception
    {
        /// <summary>
        /// Constructs an exception with no message.
        /// </summary>
        public RecoveryFailedButContinueException() : base() { }
        /// <summary>
        /// Constructs an exception with a given message.
        /// </summary>
        public RecoveryFailedButContinueException(string message) : base(message) { }
        /// <summary>
        /// Constructs an exception with a given message and an inner exception.
        /// </summary>
        public RecoveryFailedButContinueException(string message, Exception inner) : base(message, inner) { }
    }


    /// <summary>
    /// Class used to keep track of the files that make up the database (directory and name).
    /// </summary>
    public class DbDirAndFileName
    {
        /// <summary>
        /// The database directory name.
        /// </summary>
        public string DbDirName { get; set; }

        /// <summary>
        /// The database file name.
        /// </summary>
        public string DbFileName { get; set; }
    }


    /// <summary>
    /// Class used to keep the original and new name for files that are being renamed.
    /// </summary>
    public class RollbackData
    {
        /// <summary>
        /// The original name.
        /// </summary>
        public string OrigName { get; set; }

        /// <summary>
        /// The new name.
        /// </summary>
        public string NewName { get; set; }
    }
}
