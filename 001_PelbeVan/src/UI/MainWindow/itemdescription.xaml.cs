/*
 * Loads staff flagged as agents into an agent picker and lets the user attach named add-ons to the
 * item on the current invoice. On load the picker is filled, the current invoice's agent is
 * selected, and the price grid is enabled only when the sales access limits allow price changes.
 * Pressing Enter in the add-on box and clicking the add button both go through AddNewAddon.
 * AddNewAddon rejects blanks and duplicates, updates the invoice's item details and the cached
 * item list, then writes the details as JSON to the items table. The box is cleared and refocused
 * only when AddNewAddon returns true.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using Newtonsoft.Json;
using System.Data;
using System.Linq;

namespace PelbeVan.UI.MainWindow
{
    public partial class ItemDescription : UserControl
    {
      
        public ItemDescription()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Rebuilds the list only when the query returns a table, so a null result leaves the old
        /// entries. An "All" entry comes first, then one entry per staff row, showing the first and
        /// last name and tagged with the staff id.
        /// </summary>
        public void agentload()
        {
            DataTable dt = PelbeVanDb.MySQLSelectAda(
                    "SELECT * FROM staff_register WHERE COALESCE(moredetails->>'$.Agent', '') = 'true' AND `status` != 'Disabled' ", "");
            if (dt != null)
            {
                agentId.Items.Clear();
                ComboBoxItem comboBoxItem = new ComboBoxItem();
                comboBoxItem.Content = "All";
                comboBoxItem.Tag = "All";
                agentId.Items.Add(comboBoxItem);
                foreach (DataRow row in dt.Rows)
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = row["fname_staff"]?.ToString() + " " + row["lname_staff"]?.ToString();
                    item.Tag = row["idstaff_register"].ToString();
                    agentId.Items.Add(item);
                }
            }
        }

        private void DeSAddTxt_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // AddNewAddon reads the current invoice without a null check, so both entry points
                // return early when there is none.
                if (InvoiceStatic._CurrentInvoice == null) return;
                if (AddNewAddon(DeSAddTxt.Text))
                {
                    DeSAddTxt.Text = "";
                    DeSAddTxt.Focus();
                }
            }
        }

        private void btnAddon_Click(object sender, RoutedEventArgs e)
        {
            if (InvoiceStatic._CurrentInvoice == null) return;
            if (!string.IsNullOrEmpty(DeSAddTxt.Text))
            {
                if (AddNewAddon(DeSAddTxt.Text))
                {
                    DeSAddTxt.Text = "";
                    DeSAddTxt.Focus();
                }
            }
        }

        /// <summary>
        /// Both UI callers use the default price of 0, so add-ons typed by the user are stored at
        /// price 0.
        /// </summary>
        public bool AddNewAddon(string name, double price = 0)
        {
            if (name == "")
            {
                MessageBox1.Alert("Add-on name should not be blank!", "", MessageType.Error);
                return false;
            }
            else
            {
                // A duplicate needs both the same text and the same price, so "Wash" at 0 and
                // "Wash" at 5 can both be stored.
                int count = InvoiceStatic._CurrentInvoice._InvoiceData.item_More.SCat.Where(x => x.Desc == name && x.Price == price).Count();
                if (count == 0)
                {
                    InvoiceStatic._CurrentInvoice._InvoiceData.item_More.AddSCat(new ItemsModel.ServiceCategory() { Desc = name, Price = price });
                    // Serializing after AddSCat means the JSON already holds the new add-on.
                    string jsondata = PelbeVanDb.MEs(JsonConvert.SerializeObject(InvoiceStatic._CurrentInvoice._InvoiceData.item_More, ZendeRixHelper.JsonSettings));

                    // All is used here only to visit items. The lambda always returns true, so
                    // every item is checked, and each one whose UID matches gets its own deep copy
                    // of the details.
                    ItemsModel._itemList.ItemList.All(x =>
                    {
                        if (x.UID.ToString() == InvoiceStatic._CurrentInvoice._InvoiceData.uid)
                        {
                            x.moredetails = InvoiceStatic._CurrentInvoice._InvoiceData.item_More.DeepCopy();
                        }
                        return true;
                    });
                    string UID = InvoiceStatic._CurrentInvoice._InvoiceData.uid;
                    // The add-on is added to memory before this write, so it stays there whatever
                    // this returns. The return value decides whether the caller clears the text
                    // box.
                    return PelbeVanDb.MySQLWork("UPDATE `items` SET `moredetails` = '" + jsondata + "' where UID='" + PelbeVanDb.MEs(UID) + "';");
                }
                else
                {
                    MessageBox1.Alert("Add-on already exists!", "", MessageType.Error);
                    return false;

                }

            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            agentload();
            // Uses an empty string when there is no current invoice or it has no agent.
            agentId.SelectedValue = InvoiceStatic._CurrentInvoice != null && !string.IsNullOrEmpty(InvoiceStatic._CurrentInvoice.Agent) ? InvoiceStatic._CurrentInvoice.Agent : "";
            gridPrice.IsEnabled = PelbevanPref._accessLimit.sales.priceChange ? true : false;
        }

        private void DeSAddTxt_TextChanged(object sender, TextChangedEventArgs e)
        {

        }
    }
}
