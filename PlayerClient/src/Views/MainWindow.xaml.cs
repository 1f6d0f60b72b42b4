/*
 * The main window, exported as a shared MEF part. It sizes and places itself on the working area
 * of the monitor under the mouse cursor, both when created and when Button_Click_1 runs. It
 * handles dragging, closing and minimizing, and passes each mouse or key press to the view model's
 * inactivity timer.
 */
using System;
using System.Composition;
using System.Windows;
using System.Windows.Input;
using System.Windows.Forms;
using Rectangle = System.Drawing.Rectangle;
using Point = System.Drawing.Point;
using Prism.Regions;


namespace PlayerClient.Views
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    [Export()]
    [Shared()]
    public partial class MainWindow : Window
    {
        [ImportingConstructor()]
        public MainWindow()
        {
            // The view model is set before InitializeComponent, so the XAML's bindings find it as
            // they are created.
            this.DataContext = new ViewModels.MainWindowViewModel();

            Point curpos = System.Windows.Forms.Cursor.Position;

            Screen cursorScreen = Screen.FromPoint(curpos);


            // On the primary screen the window is pinned at 0,0 and capped at the working-area
            // size. On another screen it takes that screen's working-area rectangle, e.g. Left
            // 1920 for a monitor placed right of a 1920-pixel primary.
            if (cursorScreen.Primary)
            {
                this.Height = Screen.PrimaryScreen.WorkingArea.Height;
                this.Width = Screen.PrimaryScreen.WorkingArea.Width;
                this.MaxHeight = Screen.PrimaryScreen.WorkingArea.Height;
                this.MaxWidth = Screen.PrimaryScreen.WorkingArea.Width;

                this.Top = 0;
                this.Left = 0;
            }
            else
            {
                Rectangle workingArea = cursorScreen.WorkingArea;

                this.Top = workingArea.Top;
                this.Left = workingArea.Left;
                this.Height = workingArea.Height;
                this.Width = workingArea.Width;
            }

            InitializeComponent();
        }
        private void updateLanguage(object sender, EventArgs e)
        {
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {

            // DragMove throws unless the left button is down, hence the check. This handler is
            // wired to both the window and its grid, so the press is marked handled and does not
            // reach the window's handler after the drag ended.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Closing fires App.MainWindow_Closed, which shuts the whole application down.
        /// </summary>
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void stateChanged(object sender, System.EventArgs e)
        {
            // Any state other than Minimized, such as Maximized, is set back to Normal, so the
            // window can be minimized but stays at its fitted size.
            if (WindowState == WindowState.Minimized) return;
            WindowState = WindowState.Normal;
        }

        /// <summary>
        /// Wired to PreviewMouseDown and PreviewKeyDown: any input restarts the inactivity countdown.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, InputEventArgs e)
        {
            ((ViewModels.MainWindowViewModel)DataContext).StartInactivityTimer.Execute();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Point curpos = System.Windows.Forms.Cursor.Position;

            Screen cursorScreen = Screen.FromPoint(curpos);

            
            if (cursorScreen.Primary)
            {
                this.Height = Screen.PrimaryScreen.WorkingArea.Height;
                this.Width = Screen.PrimaryScreen.WorkingArea.Width;
                this.MaxHeight = Screen.PrimaryScreen.WorkingArea.Height;
                this.MaxWidth = Screen.PrimaryScreen.WorkingArea.Width;

                this.Top = 0;
                this.Left = 0;
            }
            else
            {
                Rectangle workingArea = cursorScreen.WorkingArea;

                this.Top = workingArea.Top;
                this.Left = workingArea.Left;
                // The caps are lifted first, because a limit left by the primary branch would
                // clamp the size, e.g. a 1080 cap would keep the window 1080 high on a 1440-high
                // screen.
                this.MaxHeight = double.PositiveInfinity;
                this.MaxWidth = double.PositiveInfinity;
                this.Height = workingArea.Height;
                this.Width = workingArea.Width;
            }
        }

  


    }
}
