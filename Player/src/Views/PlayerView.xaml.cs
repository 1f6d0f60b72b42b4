using System;
using System.Windows;
using System.Windows.Controls;
using NAudio.Wave;
using NAudio.CoreAudioApi;
using Player.ViewModels;
using Common.Interfaces;
using CommonServiceLocator;

namespace Player.Views
{
    public partial class PlayerView : UserControl
    {
        public PlayerView()
        {
            InitializeComponent();
        }
        
        /// <summary>
        /// Scrolls the grid so the selected burst stays visible, also when the selection is set
        /// from code. It is skipped when the selection is cleared.
        /// </summary>
        private void Selection1List_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (bursts != null && bursts.SelectedItem != null)
            {
                bursts.ScrollIntoView(bursts.SelectedItem);
            }
        }

        /// <summary>
        /// Wired to the row buttons. Click runs before the button's command, so selecting the
        /// button's burst here makes CurrentBurst the row the button sits in.
        /// </summary>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            bursts.SelectedItem = ((FrameworkElement)sender).DataContext;
        }

        /// <summary>
        /// Reads the SaveRecordings check box straight from the view, not through a binding.
        /// </summary>
        public Boolean GetCheckboxValue()
        {
            return (Boolean)SaveRecordings.IsChecked;
        }
    }
}
