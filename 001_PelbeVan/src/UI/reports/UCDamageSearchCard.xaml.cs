/*
 * WPF user control code-behind whose only work is loading the layout from its XAML.
 */
#nullable disable

using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interakzioen logika UCDamageSearchCard.xaml-erako
    /// </summary>
    public partial class UCDamageSearchCard : UserControl
    {
        public UCDamageSearchCard()
        {
            // Named elements stay null until this runs.
            this.InitializeComponent();
        }
    }
}
