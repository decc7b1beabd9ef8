/*
 * Creates one CurOrders instance with the control and makes it the data context, so the XAML
 * bindings all read from that object.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;

using SalesModel = ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.Services
{
    public partial class Subscription : UserControl
    {
     
        SalesModel.CurOrders cur= new SalesModel.CurOrders();
        public Subscription()
        {
            InitializeComponent();
            DataContext = cur;
        }
    }
}
