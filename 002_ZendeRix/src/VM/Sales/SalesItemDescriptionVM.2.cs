/*
 * Serves a view bound to one invoice line. It holds the invoice and that line, loads the staff
 * agent list when constructed, and offers commands to toggle an add-on, add a quick add-on and
 * close. A quick add-on is added at price 0 to the line's item details. The details are then
 * serialized and escaped, copied into the matching cached items and written to the items table.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Sales
{
    public partial class SalesItemDescriptionVM : ObservableObject
    {
        public SalesItemDescriptionVM(InvoiceMainDatas InvoiceDtx,InvoiceData _InvoiceData)
        {
            this.InvoiceDtx = InvoiceDtx;
            this.InvoiceDtxSingle = _InvoiceData;
            agentload();
        }

        private InvoiceMainDatas _InvoiceDtx;

        public InvoiceMainDatas InvoiceDtx
        {
            get { return _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas()); }
            set
            {
                if (_InvoiceDtx == value)
                    return;
                _InvoiceDtx = value;
                OnPropertyChanged();
            }
        }

        [ObservableProperty]
        private bool _gridpriceBool = PelbevanPref._accessLimit?.sales?.priceChange == true ? true : false;

        private InvoiceData _InvoiceDtxSingle;

        public InvoiceData InvoiceDtxSingle
        {
            get { return _InvoiceDtxSingle ?? (_InvoiceDtxSingle = new InvoiceData()); }
            set
            {
                if (_InvoiceDtxSingle == value)
                    return;
                _InvoiceDtxSingle = value;
                OnPropertyChanged();
            }
        }

        [ObservableProperty]
        private string _quickAddon = string.Empty;

        public bool ShowAgent => PelbevanPref._accessLimit?.sales?.ShowAgent == true;

        private List<HrmModel.StaffDb> _agentlist;
        public List<HrmModel.StaffDb> Agentlist
        {
            get => _agentlist ?? (_agentlist = new());
            set
            {
                if (_agentlist == value)
                    return;
                _agentlist = value;
                OnPropertyChanged();
            }
        }
        /// <summary>
        /// The constructor starts this without awaiting it, so the list starts empty. The view is
        /// notified again once the employee list has loaded.
        /// </summary>
        async Task agentload()
        {
            Agentlist.Clear();
            await PelbevanPref._hrmModel.LoadEmployeeList();
            Agentlist = PelbevanPref._hrmModel.staffAgents.ToList();
            OnPropertyChanged("Agentlist");
        }

        [JsonIgnore]
        public Action CloseFn { get; set; }
        [JsonIgnore]
        public IAsyncCommand AddonBtn => new RelayCommandAsync(AddonClick, null);
        [JsonIgnore]
        public ICommand DoneBtn => new RelayCommand(DoneClick);
        [JsonIgnore]
        public ICommand ChkBoxBtn => new RelayCommand(x => { PelbeVanInvoiceHelper.ToggleAddon(InvoiceDtx, InvoiceDtxSingle); });

        void DoneClick(object obj)
        {
            CloseFn?.Invoke();
        }

        /// <summary>
        /// An add-on is unique by name and price, and with price fixed at 0 a repeated name is
        /// rejected. On success, the details are serialized with the shared settings and escaped
        /// with MEs. Each cached item with the same uid gets a deep copy, the row is updated by UID
        /// and the input box is cleared.
        /// </summary>
        async Task AddonClick(object obj)
        {
            double price = 0;
            if (string.IsNullOrEmpty(QuickAddon))
            {
                MessageBox2.GetService().Alert("Add-on name should not be blank!", "", MessageType.Notification);
                return;
            }
            if (_InvoiceDtxSingle.item_More.SCat.Where(x => x.Desc == QuickAddon && x.Price == price).Count() == 0)
            {
                _InvoiceDtxSingle.item_More.AddSCat(new ServiceCategory() { Desc = QuickAddon, Price = price });
                string des = PelbeVanDb.MEs(JsonConvert.SerializeObject(_InvoiceDtxSingle.item_More,ZendeRixHelper.JsonSettings));
                // All with a predicate that always returns true is used to visit every cached
                // item.
                ItemsModel._itemList.ItemList.All(x => { if (x.uidx == _InvoiceDtxSingle.uid) x.moredetails = _InvoiceDtxSingle.item_More.DeepCopy(true); return true; });
                string uidx = PelbeVanDb.MEs(_InvoiceDtxSingle.uid);
                await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `moredetails` = '" + des + "' where UID='" + uidx + "';", "", "");
                QuickAddon = string.Empty;
            }
            else
            {
                MessageBox2.GetService().Alert("Add-on already exists!", "", MessageType.Notification);
            }
        }
    }
}
