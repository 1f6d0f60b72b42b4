/*
 * Code-behind for the settings window: it creates its own SettingsViewModel, fills the timeout
 * list and lets the window be dragged or closed.
 */
using Authentication.ViewModels;
using Common;
using Common.Properties;
using System.Collections.Generic;
using System.Resources;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Authentication.Views {
	/// <summary>
	/// Interaction logic for SettingsView.xaml
	/// </summary>
	public partial class SettingsView : Window {
		public SettingsView() {
            // The view model is set before InitializeComponent, so the XAML bindings resolve
            // against it from the start.
            this.DataContext = new SettingsViewModel();
            InitializeComponent();
			// Offered timeouts, largest first; LoginViewModel reads the stored value as seconds.
			List<int> timeout_values = new List<int>();
			timeout_values.Add(5);
			timeout_values.Add(4);
			timeout_values.Add(3);
			timeout_values.Add(2);
			timeout_values.Add(1);
            timeouts.ItemsSource = timeout_values;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e) {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            
        }
    }
}
