/*
 * Transport shapes for an admin alarm listing. AdminAlarms wraps AdminAlarm entries, each with
 * descriptive strings, a board-alarm flag and an ESeverityType severity. AdminInfo carries product
 * version, type and serial number as strings.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Microsoft.Owin;
using System.Web.Http;
using FluentValidation;


namespace FaxAlarmsManager.Model.Rest
{
    public class AdminAlarms 
    {
        public List<AdminAlarm> Alarms { get; set; }

        public AdminAlarms()
        {
            // Never null after construction, so a new listing holds zero alarms.
            Alarms = new List<AdminAlarm>();
        }
    }

    public class AdminAlarm
    {
        public String Name { get; set; }
        public String Type { get; set; }
        public String Text { get; set; }
        public String Source { get; set; }
        public String Component { get; set; }
        public String AlarmTime { get; set; }
        public bool IsBoardAlarm { get; set; }
        public ESeverityType Severity { get; set; }
    }

    public class AdminInfo
    {
        public String ProductVer { get; set; }
        public String ProductType { get; set; }
        public String SerialNum { get; set; }
    }



}
