/*
 * Collects the Windows account the service runs as, either LocalSystem or a domain user, and the
 * DMS credentials. IsAuthenticatedDomainUser turns true only after a successful logon test of the
 * domain user, and any account edit turns it false again. ButtonIsVisible fires after each such
 * change so the host can re-check the page. Init must run before the test button is used, since it
 * creates the account service.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Fennotra.WebserverSetup.Shared;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;

namespace Setup
{
    /// <summary>
    /// The Windows account the web server service runs as, and the DMS server credentials.
    /// </summary>
    public partial class Ct4Digio : UserControl
    {
        /// <summary>
        /// Stays null until Init, so a test click before Init throws.
        /// </summary>
        private IUserAccountService _userAccountService;

        public event EventHandler ButtonIsVisible;

        public string InstallPath { get; set; }

        /// <summary>
        /// True once the domain user passed the account test, until the account is changed.
        /// </summary>
        public bool IsAuthenticatedDomainUser { get; private set; }

        public Ct4Digio()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            _userAccountService = new UserAccountService(mw.Log);
        }

        private void btnTestDomainUser_Click(object sender, RoutedEventArgs e)
        {
            lblUserValid.Text = _userAccountService.ValidateWindowsAccount(txtDomainUserName.Text, txtDomainUserPwd.Password);
            // The returned message text is compared, so only the exact UserValid text counts as
            // passed.
            IsAuthenticatedDomainUser = lblUserValid.Text == VariableName.WinAccountMessage.UserValid;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void cbxLocalSystem_Changed(object sender, RoutedEventArgs e)
        {
            bool localSystem = cbxLocalSystem.IsChecked == true;
            // Checking LocalSystem disables the account fields but leaves
            // IsAuthenticatedDomainUser as it was.
            txtDomainUserName.IsEnabled = !localSystem;
            txtDomainUserPwd.IsEnabled = !localSystem;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void cbxDefaultDmsCredential_Changed(object sender, RoutedEventArgs e)
        {
            // This raises no ButtonIsVisible, so the DMS fields do not take part in the host's
            // check.
            txtDMSUserName.IsEnabled = cbxDefaultDmsCredential.IsChecked != true;
            txtDMSUserPwd.IsEnabled = cbxDefaultDmsCredential.IsChecked != true;
        }

        private void Account_Changed(object sender, RoutedEventArgs e)
        {
            // Clears the earlier result so the new account must be tested again.
            IsAuthenticatedDomainUser = false;
            lblUserValid.Text = string.Empty;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }
    }
}
