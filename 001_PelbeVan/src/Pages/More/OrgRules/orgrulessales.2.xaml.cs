/*
 * Code-behind for OrgRulesSales. The constructor only calls InitializeComponent, building the
 * XAML-declared controls, and no DataContext, handlers or fields are set up here.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.VM.Sales;
using ZendeRix.VM.SM;
using MySql.Data.MySqlClient;
using PelbeVan.Class.Sales;
using PelbeVan.Pages.Sales.Customers;
using PelbeVan.Class.Tools;

namespace PelbeVan.Pages.More.OrgRules
{
    /// <summary>
    /// Interaction logic for OrgRulesSales.xaml
    /// </summary>
    public partial class OrgRulesSales : Page
    {
        public OrgRulesSales()
        {
            InitializeComponent();
        }
    }
}
