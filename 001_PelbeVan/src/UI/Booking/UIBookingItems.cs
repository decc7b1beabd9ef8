/*
 * Row control for one invoice line: the DataContext is the InvoiceData being shown and the Tag is
 * the owning InvoiceMainDatas. Its buttons delete, discount, reprice or describe the line through
 * that owner, and most of them call inputchenge on it afterwards. Each action first checks the
 * Tag's type, so a row with no owner does nothing. Resizing the row hides less important columns
 * as it gets narrower.
 */
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using PelbeVan;
using PelbeVan.cs;
using PelbeVan.Sales;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace PelbeVan.UI.Booking
{
    /// <summary>
    /// Interaction logic for UIBookingItems.xaml
    /// </summary>
    public partial class UIBookingItems : System.Windows.Controls.UserControl
    {
        public UIBookingItems()
        {
            InitializeComponent();
        }

        private void btnDelete_Click(object sender, RoutedEventArgs e)
        {
            if (!(this.DataContext is InvoiceData))
                return;
            if (!(this.Tag is InvoiceMainDatas))
                return;
            DeleteItem();
        }

        /// <summary>
        /// Asks for confirmation first. With the EditItemNew setting on, a line whose NUE is "edit"
        /// (in any letter case) is turned into a cancelled line rather than removed. Other lines
        /// are removed by looking up the owner's entry with the same uniqid. Single throws when
        /// zero or several entries match, and the catch below shows that message.
        /// </summary>
        public async void DeleteItem()
        {
            try
            {

                ZendeRix.Constants.MessageBoxResult result = await MessageBox1.ShowMD("About to delete \n\n" + (this.DataContext as InvoiceData).Name + "x" + (this.DataContext as InvoiceData).qty.ToString() + ".\n\nProceed?", "Delete", ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Question);
                if (result == ZendeRix.Constants.MessageBoxResult.Yes)
                {
                    if (SettingsModel._PelbevanSet.EditItemNew)
                    {
                        if ((this.DataContext as InvoiceData).NUE.ToLower() == "edit")
                        {
                            InvoiceMainDatas mainDatas = this.Tag as InvoiceMainDatas;
                            mainDatas?.ConvertEditLineToCancelled(this.DataContext as InvoiceData);
                            mainDatas?.inputchenge();
                        }
                        else
                            (this.Tag as InvoiceMainDatas).RemoveData((this.Tag as InvoiceMainDatas).Data.Single(s => s.uniqid == (this.DataContext as InvoiceData).uniqid), true, true);
                    }
                    else
                        (this.Tag as InvoiceMainDatas).RemoveData(this.DataContext as InvoiceData, true, true);
                }
            }
            catch (Exception ex)
            {
                PelbeVan.cs.MessageBox1.ShowE(ex.Message);
            }


        }
        private void btnDiscount_Click(object sender, RoutedEventArgs e)
        {
            itemDiscount();
        }
        private void btnPriceChange_Click(object sender, RoutedEventArgs e)
        {
            pricechenge();
        }
        private void btnDiscription_Click(object sender, RoutedEventArgs e)
        {
            if (!(this.Tag is InvoiceMainDatas))
                return;
            PelbeVanInvoiceHelper2.GetService().ShowItemDescription(this.DataContext as InvoiceData);
            (this.Tag as InvoiceMainDatas).inputchenge();
        }
        public void itemDiscount()
        {
            if (!(this.Tag is InvoiceMainDatas))
                return;
            // Passes the line's uniqid so the dialog works on this line inside the owner's
            // invoice.
            PelbeVanInvoiceHelper2.GetService().ShowDiscount(this.Tag as InvoiceMainDatas, false, (this.DataContext as InvoiceData).uniqid);
        }


        public void pricechenge()
        {
            if (!(this.Tag is InvoiceMainDatas))
                return;
            // The access check is made before any dialog opens; without the priceChange permission
            // only a notice is shown.
            if (PelbevanPref._accessLimit.sales.priceChange == true)
            {
                pricechenge pricechenge = new pricechenge(this.DataContext as InvoiceData, this.Tag as InvoiceMainDatas);
                // ShowDialog blocks until the window closes, so inputchenge below sees the edited
                // price.
                pricechenge.ShowDialog();
                (this.Tag as InvoiceMainDatas).inputchenge();
            }   
           else
                    MessageBox1.ShowN("Sorry, you have no permission to access this service. ", "Access Denied!");
        }


        // تابع برای بررسی نمایش عناصر
        private void IsUserVisible(FrameworkElement container)
        {
            if (!container.IsVisible) return;

            // All four parts are made visible again first, so widening the row brings back
            // anything an earlier narrow size hid.
            grdUID.Visibility = Visibility.Visible;
            txtTax.Visibility = Visibility.Visible;
            txtDisc.Visibility = Visibility.Visible;
            txtPrice.Visibility = Visibility.Visible;
            var rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);
            // Narrower rows hide more, checked from the narrowest band up. For example, a width of
            // 520 falls in the under-550 branch: grdUID, txtDisc and txtTax are hidden and
            // txtPrice stays. Any width of 600 or more keeps everything visible.
            if (rect.Width < 500)
            {
                grdUID.Visibility = Visibility.Hidden;

                txtDisc.Visibility = Visibility.Hidden;
                txtTax.Visibility = Visibility.Hidden;
                txtPrice.Visibility = Visibility.Hidden;
            }
            else if (rect.Width < 550)
            {
                grdUID.Visibility = Visibility.Hidden;

                txtDisc.Visibility = Visibility.Hidden;
                txtTax.Visibility = Visibility.Hidden;
            }
            else if (rect.Width < 600)
            {
                grdUID.Visibility = Visibility.Hidden;
                txtDisc.Visibility = Visibility.Hidden;
            }
        }
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            IsUserVisible(dockMain);
        }




        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (!(this.Tag is InvoiceMainDatas))
                return;
            (this.Tag as InvoiceMainDatas).inputchenge();
        }
    }
}
