/*
 * Window bound to a new CustRegHeadVM, which is set before InitializeComponent and whose CloseFn
 * closes the window; CreateRegisterCard opens it as a modal dialog.
 */
using PelbeVan.Controls;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Windows;

namespace PelbeVan.CRM
{
    public partial class CustRegHead : Wpf.Ui.Controls.FluentWindow
    {
        CustRegHeadVM VM=new CustRegHeadVM();
        public CustRegHead()
        {

            DataContext = VM;
            InitializeComponent();
            VM.CloseFn = () => { this.Close(); };
        }    
    }
}
