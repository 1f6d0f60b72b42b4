/*
 * A dialog that edits the audio save settings held by the injected storage service. The
 * constructor fills the path box from storage, and InitRadioButton, wired as an event handler,
 * copies the two save flags onto the radio buttons. The OK handler writes the flags back as a
 * pair, and the folder button updates the stored path and refreshes the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Common.Interfaces;

namespace Player.Views
{
    /// <summary>
    /// Interaction logic for SaveAudioOptionsView.xaml
    /// </summary>
    public partial class SaveAudioOptionsView : Window
    {
        private IStorageService storage;

        public SaveAudioOptionsView(IStorageService ref_storage)
        {
            InitializeComponent();
            this.storage = ref_storage;
            SetTextBox();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The flags are always written as opposites: radio1 means multi-file saving, and
            // anything else, including neither button checked, means single audio saving.
            if (radio1.IsChecked == true)
            {
                this.storage.SetIsSaveMultifile(true);
                this.storage.SetIsSaveAudio(false);
            }
            else
            {
                this.storage.SetIsSaveMultifile(false);
                this.storage.SetIsSaveAudio(true);
            }
            this.Close();
        }
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog();
        }
        private void Button_Click_3(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(this.storage.GetAudioPath());
        }
        private void SetTextBox()
        {
            directory_path.Text = this.storage.GetAudioPath();
            // Only the displayed text is shortened, and storage keeps the full path. A
            // 60-character path shows as its first 45 characters plus "...", 48 characters in all.
            if (directory_path.Text.Length > 45)
            {
                directory_path.Text = directory_path.Text.Substring(0, 45) + "...";
            }
            Console.WriteLine("TextBox.length: " + directory_path.Text.Length.ToString());
        }
        private void InitRadioButton(object sender, RoutedEventArgs e)
        {
            radio1.IsChecked = this.storage.GetIsSaveMultifile();
            radio2.IsChecked = this.storage.GetIsSaveAudio();
        }
        private void OpenFolderDialog()
        {
            using (var openFolder = new System.Windows.Forms.FolderBrowserDialog())
            {
                openFolder.Description = "Select File Location: ";
                openFolder.SelectedPath = this.storage.GetAudioPath();
                openFolder.ShowDialog();

                // A blank selected path is not stored, so the previous path and text box stay
                // unchanged.
                if (!string.IsNullOrWhiteSpace(openFolder.SelectedPath)) {
                    this.storage.SetAudioPath(openFolder.SelectedPath);
                    Console.WriteLine(">> GetAudioPath: " + this.storage.GetAudioPath());
                    SetTextBox();
                }
            }
        }
    }
}
