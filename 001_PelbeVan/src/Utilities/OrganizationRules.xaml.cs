/*
 * Edits organization rules on a deep copy of the shared rules, so the handlers never touch
 * PelbevanPref until Save. Save puts a further copy in place of the shared rules. It then sends
 * one batch that deletes and reinserts the OrgRules row and, when shift or day closing is on,
 * updates each power flagged as changed. On load the manager password is shown decrypted, and a
 * new one is encrypted into the copy only when both boxes match.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Newtonsoft.Json;
using PelbeVan.cs;
using PelbeVan.Utilities;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for OrganizationRules.xaml
    /// </summary>
    public partial class OrganizationRules : Window
    {
        /// <summary>
        /// Working copy of the rules that the window binds to; the shared rules in PelbevanPref are
        /// replaced only when Save is pressed.
        /// </summary>
        OrgRules _tempRules = new();
        /// <summary>
        /// Filled by ListPower and used as ItemsSource by both power lists, so both show the same
        /// UserPowers objects. btnSave_Click reads their change flags.
        /// </summary>
        private List<UserPowers> _listStaffPowerAll = [];

        public OrganizationRules()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            PelbevanPref._orgRules = _tempRules.DeepCopy();
            string rulesJson = JsonConvert.SerializeObject(_tempRules, ZendeRixHelper.JsonSettings);
            // Deleting before inserting leaves one OrgRules row. The JSON passes through
            // PelbeVanDb.MEs before being placed in the string.
            string query1 = $"DELETE FROM `pelbevan_pref` WHERE `mode`='OrgRules'; INSERT INTO pelbevan_pref (`mode`, `moredetails`) Values ('OrgRules','" + PelbeVanDb.MEs(rulesJson) + "'); ";

            string query2 = "";

            // Powers are written only when a closing mode is on, and then only those with
            // changesInShift or changesInDay set. ListPower clears both flags on each record it
            // parses.
            if (_tempRules.OrgClosing.shiftClosing || _tempRules.OrgClosing.dayClosing)
            {
                foreach (var _staffPower in _listStaffPowerAll)
                {

                    if (_staffPower.changesInShift || _staffPower.changesInDay)
                    {
                        string powerjson = JsonConvert.SerializeObject(_staffPower);
                        query2 += $"UPDATE `powers` SET `moredetails`='" + PelbeVanDb.MEs(powerjson) + "'  WHERE `id` = '" + PelbeVanDb.MEs(_staffPower._id) + "'; ";
                    }

                }

            }
            // Both query strings go to the database in a single call.
            PelbeVanDb.MySQLWork(query1 + query2, "RULES UPDATED", "");

            Close();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Binding a copy means that closing without saving leaves PelbevanPref._orgRules
            // untouched.
            _tempRules = PelbevanPref._orgRules.DeepCopy();
            // Both boxes get the same decrypted value, so they start out matching.
            pwdMngrPass1.Password = pwdMngrPass2.Password = ZendeRixHelper.Decrypt(PelbevanPref._orgRules.MngrPass, "ENCRYPTION_KEY_PLACEHOLDER");
            // Reset on the copy, so the window opens with HdayPopupVis false whatever was saved.
            _tempRules.HdayPopupVis = false;
            DataContext = _tempRules;
            ListPower();
        }


        public void ListPower()
        {

            listShiftPwr.Items.Clear();
            listDayPwr.Items.Clear();

            var pwToShow = PelbeVanDb.MySQLSelectAda("SELECT `id`,`power`,`moredetails` FROM `powers`; ", "");
            // A null result or zero rows leaves both lists empty.
            if (pwToShow == null) return;

            if (pwToShow.Rows.Count == 0) return;

            foreach (DataRow row in pwToShow.Rows)
            {
                UserPowers pw = new UserPowers();

                string power = row["moredetails"].ToString();
                // A row whose moredetails is not valid JSON still yields a UserPowers carrying
                // only the power name and id.
                if (ZendeRixHelper.IsValidJson(power))
                {
                    pw = JsonConvert.DeserializeObject<UserPowers>(power);
                    pw.changesInShift = false;
                    pw.changesInDay = false;
                }

                pw._power = row["power"].ToString();
                pw._id = row["id"].ToString();


                _listStaffPowerAll.Add(pw.ShallowCopy());
            }

            listShiftPwr.ItemsSource = _listStaffPowerAll;
            listDayPwr.ItemsSource = _listStaffPowerAll;

        }

        /// <summary>
        /// Each change first clears MngrPass on the copy, so MngrPass holds an encrypted value only
        /// while the first box has at least six characters and both boxes are equal. For example,
        /// "abc123" in both boxes gives "Password Match", while "abc12" gives the length message.
        /// </summary>
        private void PasswordChanged(object sender, RoutedEventArgs e)
        {
            tbMngrPassValid.Text = "";
            _tempRules.MngrPass = "";
            tbMngrPassValid.Foreground = Brushes.Red;

            if (pwdMngrPass1.Password.Length < 6)
            {
                tbMngrPassValid.Text = "Minimum 6 letters required";
                return;
            }
            // Until the confirmation box is filled, no message is shown and MngrPass stays empty.
            if (pwdMngrPass2.Password == "")
            {
                return;
            }
            if (pwdMngrPass1.Password != pwdMngrPass2.Password)
            {
                tbMngrPassValid.Text = "Password Mismatch";
            }
            if (pwdMngrPass1.Password == pwdMngrPass2.Password)
            {
                tbMngrPassValid.Text = "Password Match";
                tbMngrPassValid.Foreground = Brushes.Green;
                _tempRules.MngrPass = ZendeRixHelper.Encrypt(pwdMngrPass1.Password, "ENCRYPTION_KEY_PLACEHOLDER");
            }
        }


        private void btnCounterAdd_Click(object sender, RoutedEventArgs e)
        {
            // Names are compared in lower case, so "Main" is rejected when "main" exists.
            int countDup = _tempRules.OrgClosing.counterList.Where(x => x.name.ToLower() == _tempRules.OrgClosing.counterTemp.name.ToLower()).Count();
            if (countDup > 0)
            {
                MessageBox1.Alert("Counter name already exists", "", MessageType.error);
                return;
            }
            // The stored counter is a separate copy, and after it is added counterTemp's Dispose
            // is called.
            _tempRules.OrgClosing.counterList.Add(_tempRules.OrgClosing.counterTemp.ShallowCopy());
            _tempRules.OrgClosing.counterTemp.Dispose();
        }

        private void btnDeleteCounter_Click(object sender, RoutedEventArgs e)
        {
            var item = (sender as Button).DataContext as BillingCounter;
            if (item == null) return;
            _tempRules.OrgClosing.counterList.Remove(item);
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (txtCancelReason.Text == "")
            {
                MessageBox1.Alert("Cancellation reason cannot be blank!", "", MessageType.error);
                txtCancelReason.Focus();
                return;
            }

            if (_tempRules.CancelReasons.Where(x => x.ToLower() == txtCancelReason.Text.ToLower()).Count() > 0)
            {
                MessageBox1.Alert("Duplicate entry!", "", MessageType.error);
                txtCancelReason.Focus();
                return;
            }

            _tempRules.CancelReasons.Add(txtCancelReason.Text);
        }

        private void btnDeleteCancelReason_Click(object sender, RoutedEventArgs e)
        {
            _tempRules.CancelReasons.Remove((sender as Button).DataContext as string);
        }

        private void btnAddDisptAddrss_Click(object sender, RoutedEventArgs e)
        {
            // The dialog receives the working copy, not the shared rules.
            ManageDispatchDetails md = new ManageDispatchDetails(_tempRules, false);
            md.ShowDialog();
        }

        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            // This sets ShowPayRoll only on the copy, so it reaches the shared rules only through
            // Save.
            _tempRules.ShowPayRoll = true;
        }
    }
}
