using System;
using System.Windows;
using System.Windows.Controls;
using Fennotra.WebserverSetup.Shared;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;

namespace Setup
{
    /// <summary>
    /// The Providex data folder, which the service's domain account must be able to read.
    /// </summary>
    public partial class Ct8ProvidexDataFolder : UserControl
    {
        private MainWindow _mw;
        private IUserAccountService _userAccountService;

        public event EventHandler ButtonIsVisible;

        public string UserId { get; set; }

        public string Password { get; set; }

        /// <summary>
        /// True when the account may read the folder: LocalSystem, or a passed access test.
        /// </summary>
        public bool IsAuthenticatedDomainUser { get; set; }

        public Ct8ProvidexDataFolder()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
            _userAccountService = new UserAccountService(mw.Log);
            // The access test runs as the domain account, so it is offered when LocalSystem is unchecked.
            btnAccessTest.IsEnabled = mw.ct4Digio.cbxLocalSystem.IsChecked == false;
        }

        /// <summary>
        /// Lists the folder as the domain account.
        /// </summary>
        private void btnAccessTest_Click(object sender, RoutedEventArgs e)
        {
            lblUserValid.Text = _userAccountService.ValidateFolderAccess(UserId, Password, txtPVXDataDir.Text);
            IsAuthenticatedDomainUser = lblUserValid.Text == VariableName.WinAccountMessage.UserValid;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Another folder needs a new test, unless the service runs as LocalSystem.
        /// </summary>
        private void txtPVXDataDir_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_mw == null)
            {
                return;
            }
            IsAuthenticatedDomainUser = _mw.ct4Digio.cbxLocalSystem.IsChecked == true && !string.IsNullOrWhiteSpace(txtPVXDataDir.Text);
            lblUserValid.Text = string.Empty;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }
    }
}
