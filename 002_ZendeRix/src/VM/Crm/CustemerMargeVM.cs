/*
 * Merges a duplicate customer record into an actual one. Initialize loads the active customers
 * into Coslist for the pickers. Setting ActualCustomer or DuplicateCustomer copies its id and name
 * into bound string properties, and clears them on null. MergeClick checks that both customers are
 * chosen and that they differ. It records the merge target in the duplicate's moredetails, then
 * sends one batch of updates. The batch moves transactions, journal, expense and sales-item rows
 * to the actual id and disables the duplicate. Afterwards the method stamps the customer list,
 * reloads the active list and resets the form through Dispose.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Crm
{
    public class CustemerMargeVM : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        private CustomerModel _selectCustomer;
        private CustomerModel _DuplicateCustomer;
        private string _cusid = string.Empty;  // It's Just use for bindind its Actual Bind to Class.
        public string ActualCustomerName { get; set; } = string.Empty;
        public string ActualCustomerAddresss { get; set; } = string.Empty;
        private string _Dcusid = string.Empty;
        public string DuplicateCustomerName { get; set; } = string.Empty;
        public string DuplicateCustomerAddress { get; set; } = string.Empty;
        public CustemerMargeVM()
        {
            // Initialize is not awaited, so Coslist stays null until the customers have loaded and
            // its change is raised.
            Initialize();
        }
        private async Task Initialize()
        {
            await PelbeVanInvoiceHelper.LoadAllCustomer();
            Coslist = AccountsModel._allAccList._ActiveCustomerList;
            OnPropertyChanged(nameof(Coslist));
        }
        public string Actualcusid { get { return _cusid; } set { if (_cusid == value) return; _cusid = value; OnPropertyChanged(); } }
        public IList<Customer> Coslist { get; set; }
        /// <summary>
        /// ActualCustomerName is a plain auto-property, so its change notification is raised here
        /// by hand. The getter creates an empty model when none is set, so callers never get null.
        /// </summary>
        public CustomerModel ActualCustomer { get { return _selectCustomer ?? (_selectCustomer = new CustomerModel()); } set { if (_selectCustomer == value) return; _selectCustomer = value; OnPropertyChanged("ActualCustomer"); if (value != null) { Actualcusid = value.id; ActualCustomerName = value.Name; OnPropertyChanged("Actualcusid"); OnPropertyChanged("ActualCustomerName"); } else { Actualcusid = string.Empty; ActualCustomerName = string.Empty; OnPropertyChanged("Actualcusid"); OnPropertyChanged("ActualCustomerName"); } } }
        public string Duplicatecusid { get { return _Dcusid; } set { if (_Dcusid == value) return; _Dcusid = value; OnPropertyChanged(); } }
        /// <summary>
        /// This works the same way as ActualCustomer, for the duplicate side's id and name.
        /// </summary>
        public CustomerModel DuplicateCustomer { get { return _DuplicateCustomer ?? (_DuplicateCustomer = new CustomerModel()); } set { if (_DuplicateCustomer == value) return; _DuplicateCustomer = value; OnPropertyChanged("DuplicateCustomer"); if (value != null) { Duplicatecusid = value.id; DuplicateCustomerName = value.Name; OnPropertyChanged("Duplicatecusid"); OnPropertyChanged("DuplicateCustomerName"); } else { Duplicatecusid = string.Empty; DuplicateCustomerName = string.Empty; OnPropertyChanged("Duplicatecusid"); OnPropertyChanged("DuplicateCustomerName"); } } }

        /// <summary>
        /// Assigning fresh empty models runs the setters, which copy those models' id and name. The
        /// explicit clears that follow leave all four strings empty whatever the empty models
        /// carry.
        /// </summary>
        private void Dispose()
        {
            DuplicateCustomer = new CustomerModel();
            ActualCustomer = new CustomerModel();
            Duplicatecusid = string.Empty;
            DuplicateCustomerName = string.Empty;
            Actualcusid = string.Empty;
            ActualCustomerName = string.Empty;
        }
        [System.Text.Json.Serialization.JsonIgnore]
        public IAsyncCommand MergeCommand { get { return new RelayCommandAsync(MergeClick); } }
        private async Task MergeClick(object obj)
        {
            // The getters never return null, so an unchosen side reaches this point as a model
            // with an empty id and is stopped here.
            if (string.IsNullOrEmpty(ActualCustomer.id)) { MessageBox2.GetService().ShowI("Add Actual Customer Name"); return; }
            if (string.IsNullOrEmpty(DuplicateCustomer.id)) { MessageBox2.GetService().ShowI("Add Duplicate Customer Name"); return; }
            // When both sides are the same customer, nothing is written and the else branch
            // reports it.
            if (ActualCustomer.id != DuplicateCustomer.id)
            {
                // Each value is passed through MEs before it is joined into the SQL text below.
                string actId = PelbeVanDb.MEs(ActualCustomer.id);
                string actName = PelbeVanDb.MEs(ActualCustomer.Name);
                string dupId = PelbeVanDb.MEs(DuplicateCustomer.id);
                // The duplicate's moredetails are read so the merge target can be stored on it;
                // when no row comes back, default details are written instead.
                var data = await PelbeVanDb.MySQLStringAsync("SELECT moredetails FROM `customer` WHERE `id` = '" + dupId + "'");
                var x = new CusMoreLis();
                if (data != null)
                {
                    // The ?? keeps a fresh object when the stored text deserializes to null. The
                    // merge target's id and name are then set on whichever object remains.
                    x = JsonConvert.DeserializeObject<CusMoreLis>(data, ZendeRixHelper.JsonSettings) ?? new CusMoreLis();
                    x.MergedtoCusId = ActualCustomer.id;
                    x.MergedtoCusName = ActualCustomer.Name;
                }
                string json = PelbeVanDb.MEs(JsonConvert.SerializeObject(x, ZendeRixHelper.JsonSettings));
                // The statements run in this order: acctransaction credit side, then debit side,
                // then journal, expence and sales_items, where the name columns also take the
                // actual name. Last, the duplicate's customer row is set to Disabled and given the
                // updated moredetails JSON.
                await PelbeVanDb.MySQLWorkAsync("UPDATE `acctransaction` SET `AccountCr`='" + actId + "' WHERE `AccountCr`='" + dupId + "';UPDATE `acctransaction` SET `AccountDr`='" + actId + "' WHERE `AccountDr`='" + dupId + "';UPDATE `journal` SET `ParticulerId`='" + actId + "',`Particuler` ='" + actName + "' WHERE `ParticulerId`='" + dupId + "';UPDATE `expence` SET `Payee`='" + actId + "',`PayeeName`='" + actName + "' WHERE `Payee`='" + dupId + "';UPDATE `sales_items` SET `Cosid`='" + actId + "',`CosName`='" + actName + "' WHERE `Cosid`='" + dupId + "';UPDATE `customer` SET `status`='Disabled',`moredetails` ='" + json + "' where id = '" + dupId + "';");
                MessageBox2.GetService().ShowS("Customer " + DuplicateCustomer.Name + " Merged to " + ActualCustomer.Name + " ");
                // Stamps the status change so the customer lists read it again, reloads the active
                // customer list, then clears the form.
                await CrmStatic._customerList.LastUpdated(); await Initialize(); Dispose();
            }
            else MessageBox2.GetService().ShowMD("Same Customer", "", MessageBoxButton.OK);
        }


    }
}
