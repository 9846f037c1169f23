using System.Windows;

namespace fax_att_setup
{
    /// <summary>
    /// The set-up window: shows the install page first, then the run page with the progress of
    /// an install, or the status page.
    /// </summary>
    public partial class MainWindow : Window
    {
        private static MainWindow _instance;
        private readonly RunPage _runPage = new RunPage();

        public bool isReInstallMode { get; private set; }
        public bool isIgnoreMode { get; private set; }

        public MainWindow(bool reInstallMode, bool ignoreMode)
        {
            InitializeComponent();
            _instance = this;
            isReInstallMode = reInstallMode;
            isIgnoreMode = ignoreMode;
            DataContext = MyData.getInstance();
            mainFrame.Navigate(new MainPage());
        }

        public static MainWindow getInstance()
        {
            return _instance;
        }

        public RunPage GetRunPage()
        {
            return _runPage;
        }

        public void GotoRunPage()
        {
            mainFrame.Navigate(_runPage);
        }

        public void GotoStatusPage()
        {
            mainFrame.Navigate(new StatusPage());
        }
    }
}
