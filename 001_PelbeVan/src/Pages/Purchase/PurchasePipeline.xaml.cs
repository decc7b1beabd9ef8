/*
 * Code-behind for the purchase pipeline page that only builds the page from its markup in the
 * constructor; it declares no fields, event handlers or data-context logic of its own.
 */
using                                                                                                                                                           System.Net.Mail;
using System.Net.Mime;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Web.WebView2.Wpf;
using Wpf.Ui;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using static ZendeRix.Models.SupplierModel;
using ZendeRix.VM.Purchase;
using System.Windows.Markup;
using ZendeRix.Models;

namespace PelbeVan.Pages.Purchase 
{
    public partial class PurchasePipeline : System.Windows.Controls.Page
    {
        public PurchasePipeline()
        {
            InitializeComponent();
        }
    }
}
