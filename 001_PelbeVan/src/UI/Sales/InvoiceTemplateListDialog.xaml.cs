using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// The item templates of the trading screen (`pelbevan_pref` rows of mode
    /// 'InvoiceItemTemplate'): a template's items are added to the bill with their quantities;
    /// templates are made and changed in <see cref="InvoiceTemplateEditorDialog"/>.
    /// </summary>
    public partial class InvoiceTemplateListDialog : UserControl
    {
        private const string TemplateMode = "InvoiceItemTemplate";
        private readonly InvoiceMainDatas _inv;

        public ObservableCollection<InvoiceTemplateRecord> Templates { get; } = new();

        public InvoiceTemplateListDialog(InvoiceMainDatas inv)
        {
            _inv = inv;
            DataContext = this;
            InitializeComponent();
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e) => await LoadTemplates();

        private async System.Threading.Tasks.Task LoadTemplates()
        {
            Templates.Clear();
            var dt = await PelbeVanDb.MySQLSelectAdaAsync("SELECT `id`, `moredetails` FROM `pelbevan_pref` WHERE `mode`=@mode ORDER BY `id`;",
                true, new Dictionary<string, object?> { ["@mode"] = TemplateMode });
            if (dt != null)
            {
                foreach (DataRow row in dt.Rows)
                {
                    var json = row["moredetails"]?.ToString() ?? "";
                    if (!ZendeRixHelper.IsValidJson(json)) continue;
                    var record = JsonConvert.DeserializeObject<InvoiceTemplateRecord>(json);
                    if (record == null) continue;
                    record.Id = Convert.ToInt32(row["id"]);
                    Templates.Add(record);
                }
            }
            EmptyState.Visibility = Templates.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private InvoiceTemplateRecord Selected => TemplateList.SelectedItem as InvoiceTemplateRecord;

        private async void New_Click(object sender, RoutedEventArgs e)
        {
            await MessageBox2.GetService().CustomDialog(new InvoiceTemplateEditorDialog(), Window.GetWindow(this));
            await LoadTemplates();
        }

        private async void Edit_Click(object sender, RoutedEventArgs e)
        {
            if (Selected == null) return;
            await MessageBox2.GetService().CustomDialog(new InvoiceTemplateEditorDialog(Selected), Window.GetWindow(this));
            await LoadTemplates();
        }

        private async void Delete_Click(object sender, RoutedEventArgs e)
        {
            var template = Selected;
            if (template == null) return;
            if (await PelbeVan.cs.MessageBox1.ShowMD($"Delete the template \"{template.Heading}\"?", "Delete template",
                    ZendeRix.Constants.MessageBoxButton.YesNo, ZendeRix.Constants.MessageBoxImage.Question) != ZendeRix.Constants.MessageBoxResult.Yes)
                return;
            await PelbeVanDb.MySQLWorkAsync("DELETE FROM `pelbevan_pref` WHERE `id`=@id AND `mode`=@mode;",
                new Dictionary<string, object?> { ["@id"] = template.Id, ["@mode"] = TemplateMode }, "", "");
            await LoadTemplates();
        }

        private void TemplateList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => Import_Click(sender, e);

        /// <summary>
        /// Adds every item of the chosen template to the bill with the template's quantity; items
        /// no longer in the catalogue are skipped and named afterwards.
        /// </summary>
        private async void Import_Click(object sender, RoutedEventArgs e)
        {
            var template = Selected;
            if (template == null || _inv == null || !_inv.CanViewImportTemplate) return;
            ImportButton.IsEnabled = false;
            var missing = new List<string>();
            try
            {
                foreach (var line in template.Items)
                {
                    var item = ItemsModel._itemList?.GetItemByUid(line.Uid);
                    if (item == null) { missing.Add(line.ItemName); continue; }
                    _inv._InvoiceData.Dispose();
                    _inv._InvoiceData.Dispose1();
                    _inv._InvoiceData.qty = line.Quantity;
                    await PelbeVanInvoiceHelper.ItemsMainToInvoiceData(_inv, false, item);
                    await PelbeVanInvoiceHelper.InvoiceDataToList(_inv);
                }
                _inv.inputchenge();
            }
            finally
            {
                ImportButton.IsEnabled = true;
            }
            if (missing.Count > 0)
                PelbeVan.cs.MessageBox1.Alert("Not in the item list any more: " + string.Join(", ", missing), "Template items skipped");
            Window.GetWindow(this)?.Close();
        }

        private void Close_Click(object sender, RoutedEventArgs e) => Window.GetWindow(this)?.Close();
    }
}
