/*
 * Code-behind for a tab header control that only loads its XAML.
 */
using System.Windows.Controls;

namespace PelbeVan.UI
{
    public partial class UCFluentMenuTabHeader : UserControl
    {
        public UCFluentMenuTabHeader()
        {
            InitializeComponent();
        }
    }
}
