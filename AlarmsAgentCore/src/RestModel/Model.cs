using System.Collections.Generic;

namespace RestModel.Model
{
    /// <summary>
    /// The alarm monitors of the agent.
    /// </summary>
    public enum EAlarams
    {
        EventViewer,
        EventViewerPastHours,
        PerformanceCounter,
        Service,
        GeneralAlarmManager
    }

    /// <summary>
    /// What the agent tells the manager about its machine.
    /// </summary>
    public class SystemInformation
    {
        public string ComponentType { get; set; }
        public string MachineFqdn { get; set; }
        public string OsVersion { get; set; }
        public List<string> IpAddresses { get; set; }
        public string UpTime { get; set; }
    }

    /// <summary>
    /// An installed Lync Server component and its version (cumulative update).
    /// </summary>
    public class LyncCuUnit
    {
        public string Name { get; set; }
        public string Version { get; set; }
    }
}

namespace RestModel.Response
{
    /// <summary>
    /// One configuration property: name, type ("Enum:A|B" for enums) and value as text.
    /// </summary>
    public class ConfigItem
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Value { get; set; }
    }
}
