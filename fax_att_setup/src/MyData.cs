/*
 * Holds the one shared state object that MainWindow sets as its DataContext, so the window's
 * bindings refresh through PropertyChanged each time a setter runs. The installed version text is
 * read once, when the instance is built; without the version file it stays empty.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

namespace fax_att_setup
{
    /// <summary>
    /// State shown by the window: whether an install runs, its current step and the installed version.
    /// </summary>
    public class MyData : INotifyPropertyChanged
    {
        private static readonly MyData _instance = new MyData();
        private bool _isBusy;
        private string _busyMessage = "";
        private string _curInstallVerStr = "";

        private MyData()
        {
            if (File.Exists("C:\\F2MAdmin\\version.enc"))
            {
                _curInstallVerStr = string.Format("Current installed version : {0}", File.ReadAllText("C:\\F2MAdmin\\version.enc"));
            }
        }

        public static MyData getInstance()
        {
            return _instance;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public bool isBusy
        {
            get { return _isBusy; }
            // Clearing isBusy also empties busyMessage, so the last step text is not left on
            // screen; isBusy is announced before busyMessage.
            set { _isBusy = value; Changed(); if (!value) busyMessage = ""; }
        }

        public string busyMessage
        {
            get { return _busyMessage; }
            set { _busyMessage = value; Changed(); }
        }

        public string curInstallVerStr
        {
            get { return _curInstallVerStr; }
            set { _curInstallVerStr = value; Changed(); }
        }

        /// <summary>
        /// CallerMemberName fills name with the calling property, for example "busyMessage" from
        /// that setter, so no setter passes a string.
        /// </summary>
        private void Changed([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
