/*
 * Page class for GalnorioOrdersReport. Its constructor only calls InitializeComponent, which
 * creates the controls declared in its XAML, and no handlers or fields are defined here.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using PelbeVan.cs;
using PelbeVan.Class.Warehouse;
using PelbeVan.Class.Printer;
using PelbeVan.Class.Tools;

namespace PelbeVan.Pages.More
{
    /// <summary>
    /// Interaction logic for GalnorioOrdersReport.xaml
    /// </summary>
    public partial class GalnorioOrdersReport : Page
    {
        public GalnorioOrdersReport()
        {
            InitializeComponent();
        }
    }
}
