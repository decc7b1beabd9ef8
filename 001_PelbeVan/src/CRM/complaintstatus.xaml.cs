/*
 * Window bound to a fresh ComplaintStatusM, which is set as DataContext before
 * InitializeComponent; the model closes the window through its CloseFn.
 */
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.CRM
{
    public partial class ComplaintStatus : Wpf.Ui.Controls.FluentWindow
    {
        ComplaintStatusM cmp = new ComplaintStatusM();

        public ComplaintStatus()
        {
            DataContext=cmp;
            InitializeComponent();

            cmp.CloseFn = () => { this.Close(); };
        }
    }
}
