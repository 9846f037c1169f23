using System.Xml.Serialization;

namespace AlarmsAgent.Common.Config
{
    /// <summary>
    /// The alarm monitors of one server type, read from Config/&lt;ServerType&gt;.xml.
    /// </summary>
    public class AlarmsConfig
    {
        public AlarmConfig eventViewer { get; set; }
        public AlarmConfig eventViewerPastHours { get; set; }
        public AlarmConfig performanceCounters { get; set; }
        public AlarmConfig services { get; set; }
    }

    public class AlarmConfig
    {
        [XmlAttribute]
        public bool isOn { get; set; }
    }
}
