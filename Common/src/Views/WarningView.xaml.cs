/*
 * Code-behind for a warning window that loads its markup and closes when its button is clicked,
 * with no other behavior.
 */
using System.Windows;
using System.Windows.Controls;

namespace Common.Views
{
    /// <summary>
    /// Interaction logic for WarningView.xaml
    /// </summary>
    public partial class WarningView : Window
    {
        public WarningView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
