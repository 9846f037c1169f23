// Stand-in for ServiceStack v3 ServiceStack.ServiceInterface.ServiceModel: the error status carried by response DTOs.
using System.Collections.Generic;

namespace ServiceStack.ServiceInterface.ServiceModel
{
    public interface IHasResponseStatus
    {
        ResponseStatus ResponseStatus { get; set; }
    }

    public class ResponseStatus
    {
        public ResponseStatus() { }

        public ResponseStatus(string errorCode) : this(errorCode, errorCode) { }

        public ResponseStatus(string errorCode, string message)
        {
            ErrorCode = errorCode;
            Message = message;
        }

        public string ErrorCode { get; set; }
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public List<ResponseError> Errors { get; set; }
    }

    /// <summary>
    /// One field error, e.g. a failed validation rule.
    /// </summary>
    public class ResponseError
    {
        public string ErrorCode { get; set; }
        public string FieldName { get; set; }
        public string Message { get; set; }
    }
}
