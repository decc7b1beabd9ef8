/*
 * Code-behind for the OrgRulesPOS page. Its single member is the constructor, which calls
 * InitializeComponent to create the controls declared in XAML. This class part assigns no
 * DataContext and defines no event handlers or fields.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.VM.POS;
using PelbeVan.Class.Attendance;
using MySql.Data.MySqlClient;
using PelbeVan.Class.Print;
using PelbeVan.Pages.Sales;
using Microsoft.Win32;
using ZendeRix.VM.Backup;
using PelbeVan.Class.Accounts;
using Wpf.Ui.Controls;
using PelbeVan.Class.Sales;
using PelbeVan.Class.Tools;

namespace PelbeVan.Pages.More.OrgRules
{
    /// <summary>
    /// Interaction logic for OrgRulesPOS.xaml
    /// </summary>
    public partial class OrgRulesPOS : Page
    {
        public OrgRulesPOS()
        {
            InitializeComponent();
        }
    }
}
