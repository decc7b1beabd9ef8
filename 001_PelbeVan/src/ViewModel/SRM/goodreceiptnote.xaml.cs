/*
 * Shows goods receipt notes through an InventoryListModel that is bound as DataContext.
 * GoodsReceiptReport fills that model on demand and again after a delete. The PDF and Excel
 * exports read whatever the model holds at that moment, so they match the last load.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.Constants;
using ZendeRix.cs;
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.VM;
using System;
using System.Windows;
using System.Windows.Controls;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;

namespace PelbeVan.ViewModel.SRM;

public partial class SupplierReceiptNote : UserControl
{
    private InventoryListModel inventoryList = new InventoryListModel();

    public SupplierReceiptNote()
    {
        InitializeComponent();
    }

    private async void Btn_DeleteGR_Click(object sender, RoutedEventArgs e)
    {
        // With no row selected, reading Row throws and only the exception message is shown.
        if (await MessageBox1.ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo) ==
            MessageBoxResult.Yes)
            try
            {
                var invDataRowView = (System.Data.DataRowView)Dtgrd_GRNote.SelectedItem;
                var invoiceId = invDataRowView.Row["id"].ToString();
                // Removes the receipt row outright by its id, escaped with MEs before it is joined
                // into the statement.
                PelbeVanDb.MySQLWork("Delete From `goodsreceipt` where `id`='" + PelbeVanDb.MEs(invoiceId) + "';", "Deleted");
                // Refills the model that is already bound, so the grid drops the deleted note
                // without rebinding.
                ZendeRix.cs.PelbeVanInventoryHelper.GoodsReceiptReport(inventoryList);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
    }

    private void button3_goods_print(object sender, RoutedEventArgs e)
    {
        ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.pdf, PelbeVanReports.GoodsReceiptNote, inventoryList, null);
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
        ZendeRix.cs.PelbeVanInventoryHelper.GoodsReceiptReport(inventoryList);
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
        this.DataContext = inventoryList;
    }

    private void Button_Click_1(object sender, RoutedEventArgs e)
    {
        ZendeRix.Helper.PelbeVanReportsHelper.GenerateReport(ReportOutputExtension.excel, PelbeVanReports.GoodsReceiptNote, inventoryList, null);
    }
}
