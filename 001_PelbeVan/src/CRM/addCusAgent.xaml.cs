using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;
using static ZendeRix.Models.AgentModel;

namespace PelbeVan.CRM
{
    /// <summary>
    /// Adds a referral agent (referrer), or edits one when the model's editing flag is set. The
    /// referrer is kept as JSON in agent.moredetails; a new one gets the next number of the
    /// account-number series as its idx.
    /// </summary>
    public partial class addCusAgent : Wpf.Ui.Controls.FluentWindow
    {
        private readonly ReferenceModel _reference;

        public addCusAgent(ReferenceModel reference)
        {
            _reference = reference ?? new ReferenceModel();
            InitializeComponent();
            _reference.ListCountry();
            cmbCountry.ItemsSource = _reference.CountryList;
            DataContext = _reference;
            tbHeader.Text = _reference.editing ? "Edit referrer" : "New referrer";
            chkDisable.IsChecked = _reference.Status == "Disable";
            Loaded += (_, _) => txtName.Focus();
        }

        private async void Save_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(_reference.Name))
            {
                MessageBox2.GetService().ShowE("Enter the referrer's name", "Referrer");
                txtName.Focus();
                return;
            }
            btnSave.IsEnabled = false;
            try
            {
                _reference.Status = chkDisable.IsChecked == true ? "Disable" : "";
                bool ok;
                if (!_reference.editing || string.IsNullOrEmpty(_reference.idx))
                {
                    _reference.idx = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.AccNo, await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.AccNo, true));
                    _reference.editing = false;
                    var json = JsonConvert.SerializeObject(_reference, ZendeRixHelper.JsonSettings);
                    ok = await PelbeVanDb.MySQLWorkAsync("INSERT INTO `agent` (`moredetails`) VALUES (@json);",
                        new Dictionary<string, object?> { ["@json"] = json }, "Referrer added");
                }
                else
                {
                    _reference.editing = false;
                    var json = JsonConvert.SerializeObject(_reference, ZendeRixHelper.JsonSettings);
                    ok = await PelbeVanDb.MySQLWorkAsync("UPDATE `agent` SET `moredetails` = @json WHERE `moredetails`->>'$.idx' = @idx;",
                        new Dictionary<string, object?> { ["@json"] = json, ["@idx"] = _reference.idx }, "Referrer updated");
                }
                if (ok) Close();
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Referrer");
            }
            finally
            {
                btnSave.IsEnabled = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void NextTab(object sender, KeyEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);

        private void NumericOnly(object sender, TextCompositionEventArgs e) => PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
    }
}
