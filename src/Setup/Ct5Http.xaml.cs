using System.Windows.Controls;

namespace Setup
{
    /// <summary>
    /// The account code, administrator e-mail and web server ports.
    /// </summary>
    public partial class Ct5Http : UserControl
    {
        private MainWindow _mw;

        public Ct5Http()
        {
            InitializeComponent();
        }

        public void Init(MainWindow mw)
        {
            _mw = mw;
        }

        /// <summary>
        /// An HTTPS port turns the certificate field on, with the default certificate name when it
        /// is empty.
        /// </summary>
        private void txtHttpsPort_TextChanged(object sender, TextChangedEventArgs e)
        {
            txtSSLCertificate.IsEnabled = !string.IsNullOrWhiteSpace(txtHttpsPort.Text);
            if (_mw != null && txtSSLCertificate.IsEnabled && string.IsNullOrWhiteSpace(txtSSLCertificate.Text))
            {
                txtSSLCertificate.Text = _mw.SSL_CERTIFICATE_DEFAULT_NAME;
            }
        }
    }
}
