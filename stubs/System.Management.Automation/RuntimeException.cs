// Stand-in for PowerShell's System.Management.Automation.RuntimeException and ErrorRecord:
// the exception that a PowerShell pipeline throws, carrying the record of its error.
using System;

namespace System.Management.Automation
{
    public class ErrorRecord
    {
        public ErrorRecord(Exception exception, string errorId, object targetObject)
        {
            Exception = exception;
            ErrorId = errorId;
            TargetObject = targetObject;
        }

        public Exception Exception { get; }
        public string ErrorId { get; }
        public object TargetObject { get; }

        public override string ToString() => Exception?.Message ?? ErrorId;
    }

    public class RuntimeException : Exception
    {
        private ErrorRecord _errorRecord;

        public RuntimeException(string message) : this(message, null) { }

        public RuntimeException(string message, Exception innerException) : base(message, innerException) { }

        /// <summary>
        /// The record holds this exception itself, not PowerShell's
        /// ParentContainsErrorRecordException wrapper, and has no error category.
        /// </summary>
        public virtual ErrorRecord ErrorRecord => _errorRecord ?? (_errorRecord = new ErrorRecord(this, GetType().Name, null));
    }
}
