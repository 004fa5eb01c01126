/*
 * Lets the user choose a custom installation and pick its initial and update script folders, by
 * typing or through a folder dialog. Checking the option enables both folder boxes and both browse
 * buttons. Every option or folder change raises ButtonIsVisible, so the host re-checks the page.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Setup
{
    /// <summary>
    /// A custom installation runs the SQL scripts of its own two folders.
    /// </summary>
    public partial class Ct7Custom : UserControl
    {
        /// <summary>
        /// Raised with empty arguments; the host reads the checkbox and folders itself.
        /// </summary>
        public event EventHandler ButtonIsVisible;

        public Ct7Custom()
        {
            InitializeComponent();
        }

        private void cbxCustomInstallation_Changed(object sender, RoutedEventArgs e)
        {
            // An indeterminate checkbox counts as unchecked.
            bool isCustom = cbxCustomInstallation.IsChecked == true;
            txtInitScriptDir.IsEnabled = isCustom;
            txtUpdateScriptDir.IsEnabled = isCustom;
            btnBrowseInitial.IsEnabled = isCustom;
            btnBrowseUpdate.IsEnabled = isCustom;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void Folder_Changed(object sender, TextChangedEventArgs e)
        {
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void btnBrowseInitial_Click(object sender, RoutedEventArgs e)
        {
            BrowseFolder(txtInitScriptDir);
        }

        private void btnBrowseUpdate_Click(object sender, RoutedEventArgs e)
        {
            BrowseFolder(txtUpdateScriptDir);
        }

        private static void BrowseFolder(TextBox folder)
        {
            // The dialog opens at the folder currently typed in the box.
            using (var dialog = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = folder.Text })
            {
                // Cancel leaves the text unchanged.
                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    folder.Text = dialog.SelectedPath;
                }
            }
        }
    }
}
