using System.Windows.Controls;
using Fennotra.WebserverSetup.Shared.Helper;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Setup
{
    /// <summary>
    /// The SMTP server of a custom installation.
    /// </summary>
    public partial class Ct8Smtp : UserControl
    {
        /// <summary>
        /// The stored EncryptionType name.
        /// </summary>
        public string Encryption { get; set; }

        public ILog Log { get; set; }

        public Ct8Smtp()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Selects the stored encryption; an unknown or missing one selects None.
        /// </summary>
        public void Init()
        {
            EncryptionType encryption = AppHelper.ParseToEnum(Encryption, EncryptionType.None);
            comboBoxEncryption.SelectedIndex = (int)encryption;
            Log.Write($"SMTP encryption: {encryption}");
        }
    }
}
