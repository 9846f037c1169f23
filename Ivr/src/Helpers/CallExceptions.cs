using System;

namespace Ivr.Helpers
{
    /// <summary>An outgoing call was not answered within its establish time.</summary>
    public class EstablishTimeoutException : Exception
    {
        public EstablishTimeoutException(string message) : base(message)
        {
        }
    }

    /// <summary>A transfer or B2B connection failed while the caller's own call stays up.</summary>
    public class TransferFailException : Exception
    {
        public TransferFailException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
