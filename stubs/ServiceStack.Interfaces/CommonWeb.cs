// Stand-in for ServiceStack v3 ServiceStack.Common.Web.HttpResult: a response that is a file (named by the model's download requests).
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace ServiceStack.Common.Web
{
    /// <summary>
    /// A file sent as the response body; the host writes FileInfo with ContentType, StatusCode and Headers.
    /// </summary>
    public class HttpResult
    {
        public HttpResult(FileInfo fileResponse, bool asAttachment)
        {
            FileInfo = fileResponse;
            StatusCode = HttpStatusCode.OK;
            ContentType = "application/octet-stream";
            Headers = new Dictionary<string, string>();
            if (asAttachment)
            {
                Headers["Content-Disposition"] = "attachment; filename=\"" + fileResponse.Name + "\"";
            }
        }

        public FileInfo FileInfo { get; private set; }
        public string ContentType { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public Dictionary<string, string> Headers { get; private set; }
    }
}
