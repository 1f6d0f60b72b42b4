/*
 * Code-behind for an information window: its button closes the window, and its hyperlinks are
 * opened by passing the link's address to Process.Start, which leaves the window open.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Common.Views
{
    /// <summary>
    /// Interaction logic for AppInfoView.xaml
    /// </summary>
    public partial class AppInfoView : Window
    {
        public AppInfoView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) => Process.Start(e.Uri.ToString());
    }
}
