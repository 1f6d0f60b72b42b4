using System.Windows.Controls;

namespace Common.Views
{
    /// <summary>
    /// Interaction logic for AppLogo.xaml
    /// </summary>
    public partial class AppLogo : UserControl
    {
        /// <summary>
        /// The code-behind only loads the XAML, and the control has no logic of its own.
        /// </summary>
        public AppLogo()
        {
            InitializeComponent();
        }
    }
}
