/*
 * Code-behind for a list view item control; the constructor calls InitializeComponent, which
 * builds the elements declared in its XAML, and the class adds no other behavior.
 */
using PelbeVan.BC;
using PelbeVan.cs;
using PelbeVan.UI.reports;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models.SalesModel;
using System.Net.Mail;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    /// <summary>
    /// Interaction logic for UCListViewItem.xaml
    /// </summary>
    public partial class UCListViewItem : UserControl
    {
        public UCListViewItem()
        {
            InitializeComponent();
        }
    }
}
