/*
 * Fluent-styled report design window whose code-behind only loads the XAML layout; no data context
 * or event handlers are set here.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using ZendeRix.Models;
using ZendeRix.VM;
using ZendeRix.VM.More;
using ZendeRix.cs;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for ReportDesign.xaml
    /// </summary>
    public partial class ReportDesign : Wpf.Ui.Controls.FluentWindow
    {
        public ReportDesign()
        {
            InitializeComponent();
        }
    }
}
