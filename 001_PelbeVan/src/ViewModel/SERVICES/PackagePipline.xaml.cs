/*
 * Code-behind for a user control that only builds its XAML-defined interface when constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.SERVICES
{
    /// <summary>
    /// Interaction logic for PackagePipline.xaml
    /// </summary>
    public partial class PackagePipline : UserControl
    {
        public PackagePipline()
        {
            InitializeComponent();
        }
    }
}
