using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.SERVICES
{
    /// <summary>
    /// Interaction logic for PackagePipline.xaml
    /// </summary>
    public partial class PackagePipline : UserControl
    {
        /// <summary>
        /// The layout is an empty grid, and the control has no behaviour of its own.
        /// </summary>
        public PackagePipline()
        {
            InitializeComponent();
        }
    }
}
