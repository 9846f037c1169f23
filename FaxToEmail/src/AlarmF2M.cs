using F2MHelper;

namespace Fax_To_Email
{
    /// <summary>
    /// The service's alarm file, named by the alarm_file_name setting.
    /// </summary>
    public class AlarmF2M : AlarmBase
    {
        private static readonly AlarmF2M _instance = new AlarmF2M();

        private AlarmF2M()
        {
            Init(ConfigAppSettings.Instance.alarm_file_name);
        }

        public static AlarmF2M Instance()
        {
            return _instance;
        }
    }
}
