/*
 * Fills the page once, in its constructor, with one line for each setting whose name starts with
 * APP_ID_, sorted by name. Each line shows the installed version from the uninstall entries, or
 * "not installed".
 */
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace fax_att_setup
{
    /// <summary>
    /// Shows, for each product code in the settings, whether it is installed and its version.
    /// </summary>
    public partial class StatusPage : Page
    {
        public StatusPage()
        {
            InitializeComponent();
            foreach (SettingsProperty setting in Properties.Settings.Default.Properties.Cast<SettingsProperty>()
                         .Where(p => p.Name.StartsWith("APP_ID_")).OrderBy(p => p.Name))
            {
                string version = "";
                bool installed = myUtils.IsApplictionIDInstalled((string)Properties.Settings.Default[setting.Name], ref version);
                // Substring(7) drops the seven characters of "APP_ID_", so APP_ID_IVR is shown as
                // IVR. An empty product code reads as not installed.
                rows.Children.Add(new TextBlock
                {
                    Text = string.Format("{0} : {1}", setting.Name.Substring(7), installed ? "installed " + version : "not installed"),
                    FontSize = 14
                });
            }
        }

        private void Hyperlink_Click_back(object sender, RoutedEventArgs e)
        {
            NavigationService.GoBack();
        }
    }
}
