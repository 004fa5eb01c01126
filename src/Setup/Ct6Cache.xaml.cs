/*
 * The cache page, whose code only loads its markup.
 */
using System.Windows.Controls;

namespace Setup
{
    public partial class Ct6Cache : UserControl
    {
        public Ct6Cache()
        {
            InitializeComponent();
        }
    }
}
