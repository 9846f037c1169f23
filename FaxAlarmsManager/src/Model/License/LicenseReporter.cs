/*
 * JSON data shapes for license exchange: a device list, a status report with per-feature entries,
 * and a license update carrying feature values, a token and a validation string. Property names
 * are lowercase, so Newtonsoft.Json writes them unchanged as JSON keys unless other settings alter
 * that.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace FaxAlarmsManager.Model.License
{
    public class DeviceId
    {
        public DeviceId()
        {
            // Starting with an empty list means a freshly built object serializes devices as an
            // empty array rather than null.
            devices = new List<Device>();
        }


        public List<Device> devices { get; set; }
    }

    public class Device
    {

        public Device()
        {
        }

        public String id { get; set; }

        public String url { get; set; }
    }

    public class StatusReport
    {
        public StatusReport()
        {
            // Same empty-list start as DeviceId, so callers can add feature entries without a null
            // check.
            features = new List<FeatureStatus>();
        }

        public List<FeatureStatus> features { get; set; }

        public int status { get; set; }

        public String description { get; set; }
	
      	public String time1 { get; set; }

  	    public int resetRequired { get; set; }
    }

    public class FeatureStatus
    {

        public FeatureStatus()
        {
            
        }
        public int id { get; set; }

        public String local { get; set; }

        public String pool { get; set; }

        public String approved { get; set; }
    }

    public class LicenseUpdate
    {
        public LicenseUpdate()
        {
            features = new List<FeatureUpdate>();
        }

        public List<FeatureUpdate> features { get; set; }

        public Token token { get; set; }

        public String validation { get; set; }
    }

    public class FeatureUpdate
    {
        public FeatureUpdate()
        {
        }
        public int id { get; set; }

        public String value { get; set; }
    }



}
