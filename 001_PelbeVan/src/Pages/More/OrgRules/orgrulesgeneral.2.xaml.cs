/*
 * Code-behind for the OrgRulesGeneral page. Its only member is the constructor, which calls
 * InitializeComponent to create the XAML-declared controls. No handlers, fields or DataContext
 * setup appear here.
 */
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.VM.SM;
using PelbeVan.Class.Attendance;
using MySql.Data.MySqlClient;
using PelbeVan.Class.Print;
using PelbeVan.Pages.Sales;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using PelbeVan.Properties;
using PelbeVan.Class.Tools;

namespace PelbeVan.Pages.More.OrgRules
{
    /// <summary>
    /// Interaction logic for OrgRulesGeneral.xaml
    /// </summary>
    public partial class OrgRulesGeneral : Page
    {
        public OrgRulesGeneral()
        {
            InitializeComponent();
        }
    }
}
