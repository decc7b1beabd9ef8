/*
 * Card for one purchase order in a report list, with an InvetoryList as DataContext and the
 * InventoryListModel used to reload the report held in Tag. Every button first passes the order to
 * PurchaseItemSelect, with true only for editing. Disabling rewrites each line's moredetails in
 * the lpo table and reloads the report. The convert button toggles ShowConvertBtns to show a goods
 * receipt choice and a purchase choice, which open the matching windows.
 */
using PelbeVan.cs;
using PelbeVan.Inventoryx;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Purchase;
using static ZendeRix.Models.InvetoryModel;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Windows;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = ZendeRix.Constants.MessageBoxResult;


namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UC_LpoReportCard.xaml
    /// </summary>
    public partial class UC_LpoReportCard : System.Windows.Controls.UserControl
    {
        public UC_LpoReportCard()
        {
            InitializeComponent();
        }

        private void eidtLpobtn_Click(object sender, RoutedEventArgs e)
        {
            ZendeRix.cs.PelbeVanInventoryHelper.PurchaseItemSelect(this.DataContext as InvetoryList, true);
        }

        private async void Disablelpo_Click(object sender, RoutedEventArgs e)
        {
            string query;
            try
            {
                ZendeRix.cs.PelbeVanInventoryHelper.PurchaseItemSelect(this.DataContext as InvetoryList, false);
                // PurchaseItemSelect has already run before this prompt, whatever the answer; only
                // Yes leads to the database update.
                if(await MessageBox1.ShowMD("Are you sure this data was disabled?",
                    (this.DataContext as InvetoryList).InvId  + "Disabled",   MessageBoxButton.YesNo, MessageBoxImage.Question, false) == MessageBoxResult.Yes)
                {
                    // All is used only as a loop: the lambda always returns true, so every line
                    // appends its UPDATE to one batch string, which is then sent in a single
                    // MySQLWork call.
                    query = "";
                    (this.DataContext as InvetoryList).Data.All(x =>
                    {
                        // Status is set on the in-memory line first, so the serialized JSON
                        // written below carries "Disabled".
                        x.moredetails.Status = "Disabled";
                        // Each line's own moredetails is serialized and written to that line's
                        // row only, found by InvId and the line's item uid.
                        string _moredetails = JsonConvert.SerializeObject(x.moredetails, ZendeRixHelper.JsonSettings);
                        query = query + $" UPDATE lpo set moredetails = '{PelbeVanDb.MEs(_moredetails)}' where InvId = '" +
                            PelbeVanDb.MEs((this.DataContext as InvetoryList).InvId.ToString()) + "' AND uid = '" + PelbeVanDb.MEs(x.uid) + "'; ";
                        return true;

                    });
                    PelbeVanDb.MySQLWork(query, "Disabled", "");
                    // The reload reads the report model from Tag, so whoever creates this card
                    // must put the InventoryListModel there.
                    await ZendeRix.cs.PelbeVanInventoryHelper.LoadLpoReport(Tag as InventoryListModel);
                }
            }
            catch (Exception ex)
            {
                // Failures from the prompt, the serialization, the database work or the reload all
                // end here as an error message box.
                MessageBox1.ShowE(ex.Message, "", 2);
            }
            
        }

        /// <summary>
        /// Only flips whether the conversion choices are visible; the goods receipt handler flips
        /// the flag back when it is used.
        /// </summary>
        private void convertInv_Click(object sender, RoutedEventArgs e)
        {
            (DataContext as InvetoryList).ShowConvertBtns = !(DataContext as InvetoryList).ShowConvertBtns;
        }

        /// <summary>
        /// Marks the order's _invetorymore as a conversion, with PrevInv set to this InvId, before
        /// the same InvetoryList object is handed to the goods receipt window.
        /// </summary>
        private async void btn_ConvertGoodsReceipt_Click(object sender, RoutedEventArgs e)
        {
            (this.DataContext as InvetoryList).ShowConvertBtns = ! (this.DataContext as InvetoryList).ShowConvertBtns;
            ZendeRix.cs.PelbeVanInventoryHelper.PurchaseItemSelect(this.DataContext as InvetoryList, false);
            (this.DataContext as InvetoryList)._invetorymore.PrevInv = (this.DataContext as InvetoryList).InvId.ToString();
            (this.DataContext as InvetoryList)._invetorymore.IsConvertBill = true;
            await PelbeVanInventoryHelper2.GetService().ViewGoodsReceiptWindow(this.DataContext as InvetoryList );
        }

        private async void btn_ConvertPurchase_Click(object sender, RoutedEventArgs e)
        {
            // A fresh InventoryVM is filled by convertToInventory in purchase order mode and
            // passed to a new Inventory2, which is shown with Show; the report reload runs as soon
            // as Show returns.
            InventoryVM _inv = new InventoryVM();
            ZendeRix.cs.PelbeVanInventoryHelper.PurchaseItemSelect(this.DataContext as InvetoryList, false);
            await ZendeRix.cs.PelbeVanInventoryHelper.convertToInventory(this.DataContext as InvetoryList, _inv, ZendeRix.Constants.PurchasePipelineMode.PurchaseOrder);
            Inventory2 _invd = new Inventory2(_inv);
            _invd.Show();
            await ZendeRix.cs.PelbeVanInventoryHelper.LoadLpoReport(Tag as InventoryListModel);
        }
    }
}
