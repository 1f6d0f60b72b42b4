/*
 * Code-behind for the login window: it lets the window be dragged, closed and minimized, and hands
 * the PasswordBox to the view model whenever its content changes.
 */
using Authentication.ViewModels;
using Prism.Mvvm;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using Common;
using System.Resources;

namespace Authentication.Views {
    /// <summary>
    /// Interaction logic for LoginView.xaml
    /// </summary>
    public partial class LoginView : Window {
        
        public LoginView() {
            InitializeComponent();
        }

        public LoginView(LoginViewModel lvm) {
            InitializeComponent();
            // The DataContext is set before the password, so the PasswordChanged handler can find
            // the view model.
            this.DataContext = lvm;
            password.Password = lvm.Password;
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e) {
            // Only left-button presses start a drag.
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Button_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e) {
            // Minimizes the window instead of closing it.
            this.WindowState = WindowState.Minimized;
        }

        // PasswordBox.Password cannot be bound, so the box itself goes to the view model.
        private void password_PasswordChanged(object sender, RoutedEventArgs e) {
            if (this.DataContext is LoginViewModel lvm)
                ((ICommand)lvm.PasswordChangedCommand).Execute(password);
        }
    }
}
