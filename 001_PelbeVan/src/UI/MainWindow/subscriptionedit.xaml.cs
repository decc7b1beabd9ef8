/*
 * Shows an invoice line's subscription details by binding the given InvoiceData as DataContext.
 */
using ZendeRix.Models.SalesModel;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for SubscriptionEdit.xaml
    /// </summary>
    public partial class SubscriptionEdit : UserControl
    {
        public SubscriptionEdit(InvoiceData _InvoiceData)
        {
            InitializeComponent();


            // Changes the caller's object: a missing sub_start becomes the current local time
            // before binding.
            _InvoiceData.moreDetails.sub_start = !_InvoiceData.moreDetails.sub_start.HasValue ? DateTime.Now : _InvoiceData.moreDetails.sub_start;

            this.DataContext = _InvoiceData;
        }
    }
}
