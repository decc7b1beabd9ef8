using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using System.Windows;
using System.Windows.Controls;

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
