/*
 * Builds an alarm notification and posts it as JSON to an HTTP address. The enum-typed properties
 * are copied into RestAlarmBase, which holds every value as a string and serializes it with
 * JavaScriptSerializer inside a one-element "Alarms" array. Send writes that body, logs the
 * response and catches every error, so a failed alarm never reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace F2MHelper
{
    public class AlarmHttpRequest
    {
        protected static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();
        protected static Object _lockObject = new Object();
        
        public AlarmNameEnum Name { get; set; }
        public AlarmTypeEnum Type {get;set;}
        public string Text { get; set; }
        public string AdditionalInfo1 { get; set; }
        public string AlarmTime { get; set; }
        public AlarmComponentEnum Component { get; set; }
        public AlarmSeverityEnum Severity { get; set; }
        

        public AlarmHttpRequest(AlarmNameEnum _name, AlarmSeverityEnum _severity, AlarmTypeEnum _type)
        {

            Name = _name;
            Severity = _severity;
            Type = _type;

            // The time is fixed at construction as local hour and minute only, for example 14:05,
            // so a later send still carries the creation time. Component defaults to Admin, while
            // Text and AdditionalInfo1 stay null until set.
            AlarmTime = DateTime.Now.ToString("HH:mm");
            Component = AlarmComponentEnum.Admin;
        }


        public string ToJsonString()
        {
            RestAlarmBase restAlarm = new RestAlarmBase(this);
            return restAlarm.ToJsonString();
        }

        /// <summary>
        /// GetResponse throws for an unreachable address or an error status. The catch only logs
        /// it, so callers cannot tell a failed send from a successful one.
        /// </summary>
        public void Send(string webAddr)
        {
            logger.Info("Send request alarm notification to URL {0}.", webAddr);
            try
            {
                string jsonString = this.ToJsonString();
                var request = WebRequest.Create(webAddr);
                request.Method = "POST";
                byte[] bodyBuffer = Encoding.UTF8.GetBytes(jsonString);

                request.ContentType = "application/json; charset=utf-8";
                // The length is the UTF-8 byte count, not the character count, so text with
                // non-ASCII characters still matches its header.
                request.ContentLength = bodyBuffer.Length;

                Stream requestStream = request.GetRequestStream();

                requestStream.Write(bodyBuffer, 0, bodyBuffer.Length);
                requestStream.Close();

                WebResponse response = request.GetResponse();

                logger.Info("HttpWebResponse send alarm StatusDescription: {0}", ((HttpWebResponse)response).StatusDescription);
                Stream dataStream = response.GetResponseStream();

                StreamReader reader = new StreamReader(dataStream);

                string something = reader.ReadToEnd();
                logger.Info("StreamReader ReadToEnd result: {0}", something);

                reader.Close();
                dataStream.Close();
                response.Close();
            }
            catch (Exception ex)
            {
                logger.Error("Failed to Send request alarm notification to URL {0}.", webAddr);
                logger.Error(ex);
            }
        }
    }

    /// <summary>
    /// Flat wire form of one alarm, with enums stored by their names.
    /// </summary>
    class RestAlarmBase
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Text { get; set; }
        public string AdditionalInfo1 { get; set; }
        public string AlarmTime { get; set; }
        public string Component { get; set; }
        public string Severity { get; set; }
        public bool IsBoardAlarm { get; set; }

        public RestAlarmBase(AlarmHttpRequest _json)
        {
            Name = _json.Name.ToString();
            Type = _json.Type.ToString();
            Component = _json.Component.ToString();
            Severity = _json.Severity.ToString();
            Text = _json.Text;
            AdditionalInfo1 = _json.AdditionalInfo1;
            AlarmTime = _json.AlarmTime;
            IsBoardAlarm = false;
        }
        /// <summary>
        /// Produces {"Alarms":[{"Name":...,"IsBoardAlarm":false}]}, carrying one alarm per body
        /// with IsBoardAlarm always false.
        /// </summary>
        public string ToJsonString()
        {
            RestAlarmBase[] alarms = { this};

            Dictionary<string, RestAlarmBase[]> resultJsonObject = new Dictionary<string,RestAlarmBase[]>();
            resultJsonObject.Add("Alarms", alarms);

            JavaScriptSerializer jss = new JavaScriptSerializer();

            return jss.Serialize(resultJsonObject);
        }
    }
}
