/*
 * Code-behind for an expiry report search card that only loads its XAML layout.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    public partial class UCExpireSearchCard : UserControl
    {
        public UCExpireSearchCard()
        {
            InitializeComponent();
           
        }

     
    }
}
