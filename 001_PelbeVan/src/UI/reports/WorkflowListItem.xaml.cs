/*
 * Workflow list entry control whose code-behind only loads its XAML.
 */
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.reports
{
    public partial class WorkflowListItem : UserControl
    {
        public WorkflowListItem()
        {
            InitializeComponent();
        }
    }
}
