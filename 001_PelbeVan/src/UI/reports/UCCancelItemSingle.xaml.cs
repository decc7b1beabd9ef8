/*
 * Single cancelled-item view whose code-behind only builds its XAML-defined layout on
 * construction.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCCancelItemSingle.xaml
    /// </summary>
    public partial class UCCancelItemSingle : UserControl
    {
        public UCCancelItemSingle()
        {
            InitializeComponent();
        }
    }
}
