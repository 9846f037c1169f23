/*
 * DTOs for reading active alarms and basic system information under the /ovoc routes. Each
 * ActiveAlarm is a flat record of strings, plus a board flag and an ESeverityType severity taken
 * from Ivr.Common.Config.
 */
using System;
using System.Collections.Generic;
using ServiceStack.ServiceHost;
using ServiceStack.ServiceInterface.ServiceModel;
using Ivr.ServiceModel.Types;
using Ivr.Common.Config;

namespace Ivr.ServiceModel.Operations
{
    public class GetActiveAlarmsResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        public List<ActiveAlarm> Alarms { get; set; }

        #endregion 

        public GetActiveAlarmsResponse()
        {
            // Alarms starts out empty, so having no active alarms gives an empty list rather than
            // null.
            this.Alarms = new List<ActiveAlarm>();
        }

    }

    public class GetSystemInfoResponse : IHasResponseStatus
    {
        #region Properties

        public ResponseStatus ResponseStatus { get; set; }

        /// <summary>
        /// The version, type and serial number are all plain strings.
        /// </summary>
        public string ProductVer { get; set; }

        public string ProductType { get; set; }

        public string SerialNum { get; set; }

        #endregion 
    }

    public class ActiveAlarm
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Text { get; set; }
        public string Source { get; set; }
        public string Component { get; set; }
        /// <summary>
        /// The alarm time is kept as a string, so its format is whatever the server writes and it
        /// is not parsed into a DateTime.
        /// </summary>
        public string AlarmTime { get; set; }
        public bool IsBoardAlarm { get; set; }
        public ESeverityType Severity { get; set; }
        
    }


    [Route("/ovoc/activeAlarms", "GET", Summary = "Get all active alarms.")]
    public class GetActiveAlarms : PageOperation, IReturn<GetActiveAlarmsResponse>, IReturn
    {
        public List<ActiveAlarm> ActiveAlarms { get; set; } 
    }

    [Route("/ovoc/adminInfo", "GET", Summary = "Get system info.")]
    public class GetSystemInfo : PageOperation, IReturn<GetSystemInfoResponse>, IReturn
    {
    }
}
