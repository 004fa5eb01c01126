using System.Windows.Controls;

namespace Setup
{
    /// <summary>
    /// The welcome page, reused as the completion page.
    /// </summary>
    public partial class Ct1Welcome : UserControl
    {
        public Ct1Welcome()
        {
            InitializeComponent();
        }
    }
}
