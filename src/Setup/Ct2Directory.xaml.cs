/*
 * Shows the installation folder and hands it back, falling back to
 * VariableName.INSTALLER_UPDATER_DIR when the text is blank.
 */
using System.Windows.Controls;
using Fennotra.WebserverSetup.Shared;

namespace Setup
{
    public partial class Ct2Directory : UserControl
    {
        public Ct2Directory()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Shows the folder of an earlier installation, else the default one.
        /// </summary>
        public void Init(MainWindow mw)
        {
            txtInstallDir.Text = string.IsNullOrWhiteSpace(mw.AppDir) ? VariableName.INSTALLER_UPDATER_DIR : mw.AppDir;
        }

        public string GetInstallationFolder()
        {
            // Blank text gives the default. Other text is trimmed, so "  C:\App " becomes
            // "C:\App".
            return string.IsNullOrWhiteSpace(txtInstallDir.Text) ? VariableName.INSTALLER_UPDATER_DIR : txtInstallDir.Text.Trim();
        }
    }
}
