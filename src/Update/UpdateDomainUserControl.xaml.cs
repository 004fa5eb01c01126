using System;
using System.Windows;
using System.Windows.Controls;
using Fennotra.WebserverSetup.Shared;
using Fennotra.WebserverSetup.Shared.Services;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;

namespace Update
{
    /// <summary>
    /// The Windows account the web server service runs as: LocalSystem, or a domain user that
    /// must pass the account test.
    /// </summary>
    public partial class UpdateDomainUserControl : UserControl
    {
        private IUserAccountService _userAccountService;

        public event EventHandler ButtonIsVisible;

        /// <summary>
        /// True when LocalSystem is chosen or the domain user passed the test.
        /// </summary>
        public bool IsAuthenticatedDomainUser { get; private set; }

        public UpdateDomainUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Checks the stored account, so an unattended run knows whether it may update.
        /// </summary>
        public void Init(MainWindow mw)
        {
            _userAccountService = new UserAccountService(mw.Log);
            IsAuthenticatedDomainUser = IsLocalSystem || TestAccount();
        }

        private bool IsLocalSystem => cbxLocalSystem.IsChecked.HasValue && cbxLocalSystem.IsChecked.Value;

        private bool TestAccount()
        {
            string result = _userAccountService.ValidateWindowsAccount(txtDomainUserName.Text, txtDomainUserPwd.Password);
            lblUserValid.Text = result;
            return result == VariableName.WinAccountMessage.UserValid;
        }

        private void btnTestDomainUser_Click(object sender, RoutedEventArgs e)
        {
            IsAuthenticatedDomainUser = TestAccount();
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void cbxLocalSystem_Changed(object sender, RoutedEventArgs e)
        {
            txtDomainUserName.IsEnabled = !IsLocalSystem;
            txtDomainUserPwd.IsEnabled = !IsLocalSystem;
            IsAuthenticatedDomainUser = IsLocalSystem;
            lblUserValid.Text = string.Empty;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }

        private void Account_Changed(object sender, RoutedEventArgs e)
        {
            IsAuthenticatedDomainUser = false;
            lblUserValid.Text = string.Empty;
            ButtonIsVisible?.Invoke(this, EventArgs.Empty);
        }
    }
}
