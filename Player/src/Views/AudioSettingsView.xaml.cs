/*
 * Code-behind for the audio settings window; its constructor only loads the XAML layout and adds
 * no logic of its own.
 */
using System.Windows;
using System.Windows.Controls;
using Player.ViewModels;
using NAudio.Wave;
using NAudio.CoreAudioApi;

namespace Player.Views
{
    /// <summary>
    /// Interaction logic for AudioSettingsView.xaml
    /// </summary>
    public partial class AudioSettingsView : Window
    {
        public AudioSettingsView()
        {
            InitializeComponent();
        }
    }
}
