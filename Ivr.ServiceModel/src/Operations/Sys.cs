/*
 * Declares two diagnostics endpoints: GET /sysInfo replies with version entries and several
 * configured paths, and GET /ping replies with a plain string.
 */
using System.Collections.Generic;
using Ivr.ServiceModel.Types;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;


namespace Ivr.ServiceModel.Operations
{
    /// <summary>
    /// Despite the class name, the value half of each pair is stored in Ver.
    /// </summary>
    public class NameValuePair
    {
        public string Name { get; set; }
        public string Ver { get; set; }
    }

    public class GetSysInfoResponse : IHasResponseStatus
    {
        public ResponseStatus ResponseStatus { get; set; }
        public List<NameValuePair> Versions { get; set; }
        public string LogFilePath { get; set; }
        public string ActivityLogFilePath { get; set; }
        public string BackupPath { get; set; }
        public string ScriptsDir { get; set; }

        public GetSysInfoResponse()
        {
            // Versions starts empty, so a reply without entries serializes as [].
            Versions = new List<NameValuePair>();
        }
    }

    [Route("/sysInfo", "GET", Summary = "Get system info")]
    public class GetSysInfo : IReturn<GetSysInfoResponse> { }

    [Route("/ping", "GET", Summary = "Ping to ivr")]
    public class Ping : IReturn<string> { }
}
