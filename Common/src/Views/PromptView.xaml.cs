/*
 * Code-behind for a prompt window that closes when its button is clicked. It exposes two
 * write-only properties that set the text of the elements named action and ok.
 */
using System.Windows;
using System.Windows.Controls;

namespace Common.Views
{
    /// <summary>
    /// Interaction logic for PromptView.xaml
    /// </summary>
    public partial class PromptView : Window
    {
        public PromptView()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public string action_text
        {
            set { action.Text = value; }
        }

        public string confirm_action
        {
            set { ok.Text = value; }
        }
    }
}
