/*
 * Builds the run page's output one line at a time in the messages panel: plain coloured lines from
 * addMessage, and lines holding a link from Add_link. A clicked link passes its target to
 * open_target. If the target cannot be started, that failure is added as a red line on the same
 * page.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace fax_att_setup
{
    /// <summary>
    /// Progress of an install: one line a message, and links that open Services, the converter
    /// or restart the computer.
    /// </summary>
    public partial class RunPage : Page
    {
        public RunPage()
        {
            InitializeComponent();
        }

        public void addMessage(string msg, string color, int size, int y1, int y2)
        {
            // color is a brush name or hex text such as "Red" or "#FF0000". BrushConverter throws
            // on text it cannot read, and that exception reaches the caller. y1 and y2 set only
            // the top and bottom margins.
            messages.Children.Add(new TextBlock
            {
                Text = msg,
                Foreground = (Brush)new BrushConverter().ConvertFromString(color),
                FontSize = size,
                Margin = new Thickness(0, y1, 0, y2),
                TextWrapping = TextWrapping.Wrap
            });
        }

        public void Add_link(string text1, string linkClick, string text2, string target, string toolTip)
        {
            Hyperlink link = new Hyperlink(new Run(linkClick)) { ToolTip = toolTip };
            // The lambda captures target, so each link opens its own target.
            link.Click += (s, e) => open_target(target);
            TextBlock line = new TextBlock { FontSize = 16 };
            line.Inlines.Add(new Run(text1));
            line.Inlines.Add(link);
            line.Inlines.Add(new Run(text2));
            messages.Children.Add(line);
        }

        private void open_target(string target)
        {
            try
            {
                switch (target)
                {
                    case "services":
                        Process.Start("services.msc");
                        break;
                    case "restart":
                        // "/r /t 0" asks Windows to restart at once; the set-up then ends without
                        // waiting.
                        Process.Start("shutdown", "/r /t 0");
                        Application.Current.Shutdown();
                        break;
                    default:
                        Process.Start(target);
                        break;
                }
            }
            catch (Exception e)
            {
                addMessage(string.Format("Can not open {0} : {1}", target, e.Message), "Red", 14, 0, 0);
            }
        }
    }
}
