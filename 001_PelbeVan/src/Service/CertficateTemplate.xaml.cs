/*
 * Lets the user pick a customer registration type and a certificate template, fill in the
 * registration fields, then preview or print the certificate. On load, one combo is filled from
 * pelbevan_pref rows with mode CustomerReg and another from the template files. Choosing a type
 * runs CertformGenerate, which parses the stored JSON into _cusReg and binds its field list.
 * Fields fed from the database get pick lists of suppliers, customers or staff. Preview loads the
 * chosen template into the static PrintDesignModel._PrintList, shows it as JSON, and hands the
 * template text, the printer setting and _cusReg to PrintCoreTemplate.
 */
using MySqlConnector;
using Newtonsoft.Json;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using Wpf.Ui.Controls;
using static QRCoder.PayloadGenerator;

namespace PelbeVan.Service
{
    /// <summary>
    /// Interaction logic for CertficateTemplate.xaml
    /// </summary>
    public partial class CertficateTemplate : FluentWindow
    {
        /// <summary>
        /// Holds the current registration card: CertformGenerate fills it, RichboxLoadItem walks
        /// it, deselecting a type disposes it, and PrintPreview passes it to the print builder.
        /// </summary>
        CustRegMain _cusReg = new CustRegMain();

        public CertficateTemplate()
        {
            InitializeComponent();

        }

        private async Task Loadest()
        {
            TemplateItem.Items.Clear();
            // COALESCE gives an empty label when a row's JSON has no CustRegType, so such rows
            // still appear in the combo.
            var cmdText = @"SELECT `id` , COALESCE(moredetails->>'$.CustRegType','') as 'CustRegType', `moredetails`  FROM pelbevan_pref where mode ='CustomerReg';";
            await foreach (var product in PelbeVanDb.MySQLStreamAsync(cmdText, r => new PelbevanPref
            {
                Id = r.GetInt32("id"),
                Mode = r.GetString("CustRegType"),

            }))
            {
                System.Windows.Controls.ComboBoxItem typeItem = new System.Windows.Controls.ComboBoxItem();
                typeItem.Content = product.Mode.ToString();
                // Tag keeps the row id as text and DataContext keeps the row itself, so a
                // selection can be traced back to its pref row.
                typeItem.Tag = product.Id.ToString();
                typeItem.DataContext = product;
                TemplateItem.Items.Add(typeItem);

            }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
             Loadest();
            RichboxLoadItem();
            LoadFileName();



        }
        public async Task CertformGenerate(string id, string jobName = "")
        {
            string jsonreg = "";
            // Lookup by id is used whenever id has text. An empty id with a job name matches on
            // CustRegType instead. Any other case, including a null id, returns without touching
            // _cusReg.
            if (!string.IsNullOrEmpty(id))
            {
             jsonreg = await PelbeVanDb.MySQLStringAsync("SELECT s.moredetails FROM pelbevan_pref s where s.mode='CustomerReg' and s.id='" + MySqlConnector.MySqlHelper.EscapeString(id) + "'");
            }else if(id == "" && !string.IsNullOrEmpty(jobName))
            {
                jsonreg = await PelbeVanDb.MySQLStringAsync("SELECT s.moredetails FROM pelbevan_pref s where s.mode='CustomerReg' and COALESCE(s.`moredetails`->>'$.CustRegType','')='" + MySqlConnector.MySqlHelper.EscapeString(jobName) + "'");
            }
            else
            {
                return;
            }
            // Text that is not valid JSON leaves the previous card and its bound field list in
            // place.
            if (ZendeRixHelper.IsValidJson(jsonreg))
            {
                _cusReg.CustReg = JsonConvert.DeserializeObject<CustRegisterCard>(jsonreg);

                // Only database-fed fields get a pick list. Each of the three known sources maps
                // to a key column and a label column of its table; any other dbdatas value is left
                // without items.
                foreach (var data in _cusReg.CustReg.RegFieldList.Where(x => !string.IsNullOrEmpty(x.dbdatas) && x.datafrom == "Database"))
                {
                    if (data.dbdatas == "Supplier")
                    {
                        data.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("SupplierId", "Supplier", "supplier");
                    }
                    else if (data.dbdatas == "Customer")
                    {
                        data.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("id", "Name", "customer");
                    }
                    else if (data.dbdatas == "Staff")
                    {
                        data.ListitemsIgnore = await PelbeVanInvoiceHelper.LoadToListJCAsync("idstaff_register", "fname_staff", "staff_register");
                    }
                }
                // Binding comes after the lists are loaded, so the panel shows fields with their
                // items already filled.
                spnlJCDetails.ItemsSource = _cusReg.CustReg.RegFieldList;
            }
        }

        private void RichboxLoadItem()
        {
            // All with a lambda that always returns true visits every field, so regFields ends up
            // holding the last field of the list.
            _cusReg.CustReg.RegFieldList.All(x => { _cusReg.CustReg.regFields = x; return true; });
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            var card = new PelbeVan.CRM.CreateRegisterCard();
            card.ShowDialog();

            // Reloads the types after the modal dialog closes, so a newly created registration
            // card appears in the combo.
            Loadest();
        }

        private async Task ReloadView()
        {
            // Re-serializes the static print list, indented, so the text box shows the template as
            // it was parsed.
            ZendeRix.Models.PrintDesignModel._Rawjson = JsonConvert.SerializeObject(ZendeRix.Models.PrintDesignModel._PrintList, Newtonsoft.Json.Formatting.Indented, ZendeRixHelper.JsonSettings);

            rarjson.Text =  ZendeRix.Models.PrintDesignModel._Rawjson;

            // A fixed document preview is built only when the print method setting is "document";
            // otherwise the viewer keeps its previous content.
            if (ZendeRix.Models.SettingsModel._PelbevanSet.PrintMethod == "document")
                docViewer.Document = await cs.PrintBulid.CreateFixedDocument(ZendeRix.Models.PrintDesignModel._Rawjson);
        }
        private void LoadFileName()
        {
            TemplateJson.Items.Clear();

            ZendeRix.Models.SettingsModel.PrintCertTemp print = new ZendeRix.Models.SettingsModel.PrintCertTemp();
            print.LoadTemplateFiles();


            TemplateJson.ItemsSource = print.CertTemplates;
            TemplateJson.Items.Refresh();
        }
        public async Task LoadJson(string _filename)
        {
             string contents = await ZendeRixHelper.FromFileAsync(_filename);

            DesignName.Text = System.IO.Path.GetFileNameWithoutExtension(_filename);
            // The old static list is disposed before it is replaced, because ReloadView reads the
            // new one from that same static field.
            ZendeRix.Models.PrintDesignModel._PrintList.Dispose();
            ZendeRix.Models.PrintDesignModel._PrintList = Newtonsoft.Json.JsonConvert.DeserializeObject<PrintDesignModel.PrintModelList>(contents);

            await ReloadView();
        }

        private async void TemplateItem_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (TemplateItem.SelectedItem != null)
            {
                var tag = TemplateItem.SelectedValue.ToString();

                // The selected value is passed as the id, so this path always looks up by id.
                await CertformGenerate(tag);
            }
            else
                _cusReg.CustReg.Dispose();

        }

        private async void printpreview_Click(object sender, RoutedEventArgs e)
        {
            if (TemplateJson.SelectedItem != null)
            {
                // The template path comes from the selected item, since rarjson.Text shows the JSON once loaded.
                try
                {
                    // Any error while reading or parsing the file is shown, and the preview is not
                    // started.
                    await LoadJson(((ZendeRix.Models.SettingsModel.PrintCertTemplate)TemplateJson.SelectedItem).path);
                }
                catch (Exception ex)
                {
                    cs.MessageBox1.ShowS(ex.Message);
                    return;
                }
                // Preview passes true and printTemplate_Click passes false. Both use the template
                // combo's text and the BillPrinter1 setting.
                PrintPreview(true);

            }
            else
                cs.MessageBox1.ShowN("Please select Json");
        }
        /// <summary>
        /// Being async void, it cannot be awaited by callers, so errors from PrintCoreTemplate are
        /// caught and shown here.
        /// </summary>
        public async void PrintPreview(bool print)
        {
            try
            {
                var setPrinter = ZendeRix.Models.SettingsModel._PelbevanSet.BillPrinter1;
                await ZendeRix.cs.PrintBulid.PrintCoreTemplate(TemplateJson.Text, setPrinter, _cusReg, print);
            }
            catch (Exception ex)
            {

                cs.MessageBox1.ShowS(ex.Message);
            }
        }

        private void printTemplate_Click(object sender, RoutedEventArgs e)
        {
            PrintPreview(false);
        }

        private void TemplateJson_DropDownClosed(object sender, EventArgs e)
        {
            try
            {


                if (TemplateJson.SelectedItem != null && !string.IsNullOrEmpty(TemplateJson.SelectedItem.ToString()))
                {
                    var file = (ZendeRix.Models.SettingsModel.PrintCertTemplate)TemplateJson.SelectedItem;
                    // Closing the drop-down shows the chosen template's file path in the JSON box
                    // until a preview loads the file's contents.
                    rarjson.Text = file.path;

                }
            }
            catch (Exception ex)
            {

                cs.MessageBox1.ShowS(ex.Message);
            }

        }
    }
}
