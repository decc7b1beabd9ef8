/*
 * Manages a chart of accounts bound to one ChartOfAccVM. It lists accounts through vm.SearchFun
 * and sends edit, disable and enable actions to the dialog or table that matches each row's
 * AccType. Opening balances of virtual accounts are edited inline. btnEdit_Click fills
 * vm.tempEditVA and opens the editor. Button_Click then saves the values, or btnCancelEdit_Click
 * drops them, and both close the editor and dispose tempEditVA. Every query is built as text, and
 * string values pass through Esc first.
 */
using MySql.Data.MySqlClient;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using ZendeRix.Constants;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.FINANCE
{
    public partial class AccountManagement : UserControl
    {
        /// <summary>
        /// This is the single instance the XAML bindings and every handler share. It is created at
        /// field initialisation so the constructor can assign it as DataContext.
        /// </summary>
        public ChartOfAccVM vm { get; set; } = new ChartOfAccVM();
        public AccountManagement()
        {
            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        /// Turns null into an empty string before escaping, so callers can pass ids or names
        /// without checking them. The result is meant to sit inside single-quoted SQL literals.
        /// </summary>
        private static string Esc(string value)
        {
            return MySqlHelper.EscapeString(value ?? "");
        }

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // On first load SearchFun gets false. The handlers that change data call it with true
            // afterwards.
            vm.SearchFun(false);

        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // debitCredit decides which side gets trnxAcc, and the other side stays empty. For
            // example, "debit" with trnxAcc "A5" writes AccountCr='A5' and AccountDr=''.
            // btnEdit_Click reads this back the same way: an empty AccountCr means "credit".
            string drAcc = vm.tempEditVA.debitCredit == "debit" ? vm.tempEditVA.trnxAcc : "";
            string crAcc = vm.tempEditVA.debitCredit == "credit" ? vm.tempEditVA.trnxAcc : "";

            string query = "";
            string msg = "";
            // btnEdit_Click sets isEdit only when it found an existing opening row, and trnxid
            // holds that row's id.
            if (vm.tempEditVA.isEdit == true)
            {
                // The date is formatted as yyyy-MM-dd so MySQL receives a plain date. openAmt is a
                // number and is not escaped.
                query = "UPDATE `acctransaction` SET `date` = '" + vm.tempEditVA.openDate.ToString("yyyy-MM-dd") + "', `AccountCr` = '" + Esc(drAcc) + "', `AccountDr` = '" + Esc(crAcc) + "', `Amount` = '" + vm.tempEditVA.openAmt + "' WHERE `id` = '" + Esc(vm.tempEditVA.trnxid) + "'; ";
                msg = "Updated";
            }
            else
            {
                // Type 'VirtualAccount' and PelbevanRef 'Opening' are the keys btnEdit_Click
                // searches by. If either changes, an existing row is no longer found and the next
                // save inserts a second opening row.
                query = "INSERT INTO `acctransaction` (`date`, `AccountCr`, `AccountDr`, `Particular`, `Type`, `Amount`, `PelbevanRef`,`moredetails`) VALUES " +
                "('" + vm.tempEditVA.openDate.ToString("yyyy-MM-dd") + "', '" + Esc(drAcc) + "', '" + Esc(crAcc) + "', '" + Esc(vm.tempEditVA.name) + "', 'VirtualAccount',  '" + vm.tempEditVA.openAmt + "', 'Opening', '{}');";
                msg = "Added";
            }
            // The editor closes and tempEditVA is disposed whether or not MySQLWork reports
            // success.
            PelbeVanDb.MySQLWork(query, msg);
            vm.EditVirtualAcc = false;
            vm.tempEditVA.Dispose();
        }

        private void btnAddAcc_Click(object sender, RoutedEventArgs e)
        {
            // An empty id opens the dialog for a new record. The list is reloaded once the call
            // returns.
            PelbeVanHelper2.GetService().OpenAccountAdd("");
            vm.SearchFun(true);
        }

        private void btnAddCust_Click(object sender, RoutedEventArgs e)
        {
            PelbeVanHelper2.GetService().OpenCustomerAdd("");
            vm.SearchFun(true);
        }

        private void btnAddSupplier_Click(object sender, RoutedEventArgs e)
        {
            cs.PelbeVanMainHelper.addsuppiler("");
            vm.SearchFun(true);
        }

        private void btnAddStaff_Click(object sender, RoutedEventArgs e)
        {
            cs.PelbeVanMainHelper.staff_Registration();
        }

        private void btnEdit_Click(object sender, RoutedEventArgs e)
        {
            // The button sits in a list row, so its DataContext is that row's AllAccounts item. If
            // the item is any other type, the handler returns without acting.
            var _button = sender as Button;
            var _acc = _button.DataContext as AllAccounts;
            if (_acc is null) { return; }
            if (_acc.AccType == AccountTypes.Customer)
            {
                PelbeVanHelper2.GetService().OpenCustomerAdd(_acc.id);
                vm.SearchFun(true);
            }
            else if (_acc.AccType == AccountTypes.Account)
            {
                PelbeVanHelper2.GetService().OpenAccountAdd(_acc.id);
                vm.SearchFun(true);
            }
            else if (_acc.AccType == AccountTypes.Supplier)
            {
                cs.PelbeVanMainHelper.addsuppiler(_acc.id);
                vm.SearchFun(true);
            }
            else if (_acc.AccType == AccountTypes.Staff)
            {
                cs.PelbeVanMainHelper.staff_edit(_acc.id);
            }
            else if(_acc.AccType == AccountTypes.VirtualAccount)
            {
                // Finds the opening row of the virtual account, where the id may be on either the
                // debit or the credit side. Only the first row returned is used.
                var data = PelbeVanDb.MySQLSelectAda("SELECT `id`,`date`,`AccountCr`,`AccountDr`,`Particular`,`Amount` FROM `acctransaction` WHERE `PelbevanRef` = 'Opening' AND `Type`='VirtualAccount' AND (`AccountDr` = '" + Esc(_acc.id) + "' OR `AccountCr`='" + Esc(_acc.id) + "') ");
                // A null result ends the handler without opening the editor.
                if (data == null) { return; }
                // The shared tempEditVA is disposed and then filled again, so no values from an
                // earlier edit carry into this one.
                vm.tempEditVA.Dispose();
                if (data.Rows.Count == 0)
                {
                    vm.tempEditVA.isEdit = false;
                    // The name comes from the cached user list by id, and an empty string is used
                    // when no entry matches.
                    vm.tempEditVA.name = AccountsModel._allAccList._usersList.Where(x => x.id == _acc.id).Any() ? AccountsModel._allAccList._usersList.Where(x => x.id == _acc.id).First().Name : "";
                    vm.tempEditVA.trnxid = "";
                    vm.tempEditVA.openDate = System.DateTime.Today;
                    vm.tempEditVA.openAmt = 0;
                    vm.tempEditVA.debitCredit = "debit";
                    vm.tempEditVA.trnxAcc = _acc.id;
                }
                else
                {
                    vm.tempEditVA.isEdit = true;
                    vm.tempEditVA.name = data.Rows[0]["Particular"].ToString();
                    vm.tempEditVA.trnxid = data.Rows[0]["id"].ToString();
                    vm.tempEditVA.openDate = System.DateTime.Parse(data.Rows[0]["date"].ToString());
                    vm.tempEditVA.openAmt = data.Rows[0]["Amount"].ToString().ToDouble();
                    // For example, a row with AccountCr "" and AccountDr "A5" gives "credit" with
                    // trnxAcc "A5". A non-empty AccountCr gives "debit" with that AccountCr value.
                    vm.tempEditVA.debitCredit = data.Rows[0]["AccountCr"].ToString() == "" ? "credit" : "debit";
                    vm.tempEditVA.trnxAcc = data.Rows[0]["AccountCr"].ToString() == "" ? data.Rows[0]["AccountDr"].ToString() : data.Rows[0]["AccountCr"].ToString();
                }
                vm.EditVirtualAcc = true;
            }
            
        }

        /// <summary>
        /// Sets status to 'Disabled' in the table that matches AccType. Suppliers are keyed by
        /// SupplierId and every other table by id.
        /// </summary>
        private void btnDisable_Click(object sender, RoutedEventArgs e)
        {
            var _button = sender as Button;
            var _acc = _button.DataContext as AllAccounts;
            if (_acc is null) { return; }
            string query = "";
            string msg = "";
            if (_acc.AccType == AccountTypes.Customer)
            {
                query = "update `customer` set `status`='Disabled' where `id`='" + Esc(_acc.id) + "'; ";
                msg = "Customer disabled";
            }
            else if (_acc.AccType == AccountTypes.Account)
            {
                query = "update `accounts` set `status`='Disabled' where `id`='" + Esc(_acc.id) + "'; ";
                msg = "General account disabled";
            }
            else if (_acc.AccType == AccountTypes.Supplier)
            {
                query = "update `supplier` set `status`='Disabled' where `SupplierId`='" + Esc(_acc.id) + "';";
                msg = "Supplier disabled";
            }
            else if (_acc.AccType == AccountTypes.Staff)
            {
                query = "update `staff_register` set `status`='Disabled' where `id`='" + Esc(_acc.id) + "';";
                msg = "Staff disabled";
            }
            else if(_acc.AccType == AccountTypes.VirtualAccount)
            {
                // Virtual accounts have no status column to change here, so the handler shows a
                // message and runs no query.
                cs.MessageBox1.ShowMD("Sorry you cannot disable a virtual account", "Disable blocked");
                return;
            }
            // A cached list is marked updated only when the query succeeds. The visible list is
            // reloaded in every case.
            if (PelbeVanDb.MySQLWork(query, msg))
            {
                if (_acc.AccType == AccountTypes.Customer)
                    CrmStatic._customerList.LastUpdated();
                else if (_acc.AccType == AccountTypes.Supplier)
                    SupplierModel._SupplierList.LastUpdated();
                else if (_acc.AccType == AccountTypes.Account)
                    AccountsModel._financeAccounts.LastUpdated();
                else if (_acc.AccType == AccountTypes.Staff)
                    PelbevanPref._hrmModel.LastUpdated();
            }

            vm.SearchFun(true);
        }

        /// <summary>
        /// Works like btnDisable_Click but writes 'Active'. It uses the same tables, keys,
        /// virtual-account block and cache refresh.
        /// </summary>
        private void btnEnable_Click(object sender, RoutedEventArgs e)
        {
            var _button = sender as Button;
            var _acc = _button.DataContext as AllAccounts;
            if (_acc is null) { return; }
            string query = "";
            string msg = "";
            if (_acc.AccType == AccountTypes.Customer)
            {
                query = "update `customer` set `status`='Active' where `id`='" + Esc(_acc.id) + "'; ";
                msg = "Customer enabled";
            }
            else if (_acc.AccType == AccountTypes.Account)
            {
                query = "update `accounts` set `status`='Active' where `id`='" + Esc(_acc.id) + "'; ";
                msg = "General account enabled";
            }
            else if (_acc.AccType == AccountTypes.Supplier)
            {
                query = "update `supplier` set `status`='Active' where `SupplierId`='" + Esc(_acc.id) + "';";
                msg = "Supplier enabled";
            }
            else if (_acc.AccType == AccountTypes.Staff)
            {
                query = "update `staff_register` set `status`='Active' where `id`='" + Esc(_acc.id) + "';";
                msg = "Staff enabled";
            }
            else if (_acc.AccType == AccountTypes.VirtualAccount)
            {
                cs.MessageBox1.ShowMD("Sorry you cannot enable a virtual account", "Enable blocked");
                return;
            }
            if (PelbeVanDb.MySQLWork(query, msg))
            {
                if (_acc.AccType == AccountTypes.Customer)
                    CrmStatic._customerList.LastUpdated();
                else if (_acc.AccType == AccountTypes.Supplier)
                    SupplierModel._SupplierList.LastUpdated();
                else if (_acc.AccType == AccountTypes.Account)
                    AccountsModel._financeAccounts.LastUpdated();
                else if (_acc.AccType == AccountTypes.Staff)
                    PelbevanPref._hrmModel.LastUpdated();
            }
            vm.SearchFun(true);
        }

        /// <summary>
        /// Drops the pending virtual-account values without touching the database and hides the
        /// editor.
        /// </summary>
        private void btnCancelEdit_Click(object sender, RoutedEventArgs e)
        {
            vm.tempEditVA.Dispose();
            vm.EditVirtualAcc = false;
        }
    }
}
