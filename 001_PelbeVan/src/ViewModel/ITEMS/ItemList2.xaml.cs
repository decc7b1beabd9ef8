/*
 * WPF item-list control whose button handlers all act on one ItemsVM instance, which is also its
 * data context. Searching, adding a goods item, exporting or printing the ItemsList report,
 * uploading items and reloading all go through helper classes, and most handlers end by calling
 * SearchItems so the bound list reflects the change.
 */
using PelbeVan.cs;
using PelbeVan.Items;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using static PelbeVan.ViewModel.ITEMS.ItemList2;
using ZendeRix.VM;

namespace PelbeVan.ViewModel.ITEMS
{
    /// <summary>
    /// Interaction logic for ItemList2.xaml
    /// </summary>
    public partial class ItemList2 : UserControl
    {
        /// <summary>
        /// Created once per control, so bindings and every handler, including the report calls,
        /// share the same instance.
        /// </summary>
        ItemsVM VM = new ItemsVM();
        public ItemList2()
        {
            InitializeComponent();
            // Set after InitializeComponent, so XAML bindings resolve against VM.
            this.DataContext = VM;
        }


        private void Button_Click_84(object sender, RoutedEventArgs e)
        {
            VM.SearchItems();
        }

        private void Button_Click_124(object sender, RoutedEventArgs e)
        {
            try
            {
                ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenAddItem(ItemsType.goods);
                // Runs only if OpenAddItem returns without throwing; otherwise the list is left as
                // is and the message is shown.
                VM.SearchItems();
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }

        }

        private void Btn_ExportItemListAdv_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.pdf, PelbeVanReports.ItemsList, VM, null);

        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.print, PelbeVanReports.ItemsList, VM, null);
        }

        private void addbtn_Copy2_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanCentralSyncHelper.UploadRemaingItems();
        }

        private async void btnReload_Click(object sender, RoutedEventArgs e)
        {
            ItemsModel._itemList.ItemUpdatedTime = null;
            // Awaited so SearchItems runs only after loading completes.
            await PelbeVanItemHelper.LoadItems();
            VM.SearchItems();
        }

    }
}
