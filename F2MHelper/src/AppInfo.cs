/*
 * Holds process-wide application details. Instance creates the object on first call, and Load
 * fills the namespace, event-viewer name and executable path, which stay null until then.
 */
namespace F2MHelper
{
    public class AppInfo
    {
        static AppInfo _instance;

        public static AppInfo Instance()
        {
            if (_instance == null)
            {
                _instance = new AppInfo();
            }
            return _instance;
        }


        public void Load(string _name_space, string _EventViwerName)
        {
            ExecutablePath = FoldersBase.GetExecutablePath();
            NameSpace = _name_space;
            EventViwerName = _EventViwerName;

        }

        public string NameSpace { get; private set; }
        public string ExecutablePath { get; private set; }
        public string EventViwerName { get; private set; }

    }
}
