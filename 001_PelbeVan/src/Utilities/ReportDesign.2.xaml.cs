/*
 * Code-behind for a Fluent-styled window that only loads its XAML markup and sets no data context
 * or handlers.
 */
using System.Windows;
using System.Windows.Controls;
using static PelbeVan.cs.CommonTask;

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
