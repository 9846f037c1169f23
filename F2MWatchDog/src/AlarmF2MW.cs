using F2MHelper;

namespace F2MWatchDog
{
    /// <summary>
    /// The watchdog's alarm file: the fax receiver alarm named by alarm_test_fax_receiver_file_name.
    /// </summary>
    public class AlarmF2MW : AlarmBase
    {
        private static readonly AlarmF2MW _instance = new AlarmF2MW();

        private AlarmF2MW()
        {
            Init(ConfigAppSettings.Instance.alarm_test_fax_receiver_file_name);
        }

        public static AlarmF2MW Instance()
        {
            return _instance;
        }
    }
}
