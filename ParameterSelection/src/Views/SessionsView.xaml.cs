/*
 * Code-behind for the sessions tab control: it only loads its XAML, and its combo-box selection
 * handler does nothing.
 */
using System.Windows;
using System.Windows.Controls;

namespace ParameterSelection.Views
{
    /// <summary>
    /// Interaction logic for SessionsView.xaml
    /// </summary>

    public partial class SessionsView : UserControl
    {
        public SessionsView()
        {
            InitializeComponent();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            
        }
    }
}
