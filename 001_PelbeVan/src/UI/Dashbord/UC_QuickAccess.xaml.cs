/*
 * Quick-access panel whose constructor loads its XAML and binds it to the shared
 * PelbevanPref._runtime object; it has no other code.
 */
using PelbeVan.Pages.Purchase;
using ZendeRix;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.UI.Dashbord
{
    /// <summary>
    /// Interaction logic for UC_QuickAccess.xaml
    /// </summary>
    public partial class UC_QuickAccess : UserControl
    {
        public UC_QuickAccess()
        {
            InitializeComponent();
            this.DataContext = PelbevanPref._runtime;
        }
    }
}
