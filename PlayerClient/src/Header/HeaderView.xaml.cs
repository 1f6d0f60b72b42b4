/*
 * Code-behind for the header bar: the info button opens an AppInfoView as a modal dialog, and the
 * logout button publishes the Logout event through the event aggregator that the service locator
 * resolves.
 */
using System.Windows;
using System.Windows.Controls;
using Common;
using Common.Views;
using CommonServiceLocator;
using Prism.Events;

namespace Header
{
    /// <summary>
    /// Interaction logic for HeaderView.xaml
    /// </summary>
    public partial class HeaderView : UserControl
    {
        public HeaderView()
        {
            InitializeComponent();
        }

        private void Info_Click(object sender, RoutedEventArgs e)
        {
            new AppInfoView().ShowDialog();
        }

        private void Logout_Click(object sender, RoutedEventArgs e)
        {
            ServiceLocator.Current.TryResolve<IEventAggregator>().GetEvent<Logout>().Publish();
        }
    }
}
