/*
 * Backs a dialog for one invoice line. It holds the whole invoice and the selected line, starts
 * loading the agent staff list on construction, and offers commands to toggle an add-on, add a
 * quick add-on and close. AddonClick appends a zero-priced ServiceCategory to the line's item_More
 * unless an entry with the same description and price already exists. It then copies the details
 * into matching cached items and writes them to the items table. Price editing and agent
 * visibility follow access-limit settings.
 */
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using Newtonsoft.Json.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using static ZendeRix.Models.HrmModel;

namespace ZendeRix.VM.Sales
{
    public partial class SalesItemDescriptionVM : ObservableObject
    {
        #region InvoiceDtx
        private InvoiceMainDatas _InvoiceDtx;
        public InvoiceMainDatas InvoiceDtx
        {
            // Lazily creates an empty model, so bindings never see null; the line getter below
            // works the same way.
            get => _InvoiceDtx ?? (_InvoiceDtx = new InvoiceMainDatas());
            set
            {
                if (_InvoiceDtx == value) return;
                _InvoiceDtx = value;
                OnPropertyChanged(nameof(InvoiceDtx));
            }
        }

        #endregion
        #region InvoiceDtxSingle
        private InvoiceData _InvoiceDtxSingle;
        public InvoiceData InvoiceDtxSingle
        {
            get => _InvoiceDtxSingle ?? (_InvoiceDtxSingle = new InvoiceData());
            set
            {
                if (_InvoiceDtxSingle == value) return;
                _InvoiceDtxSingle = value;
                OnPropertyChanged(nameof(InvoiceDtxSingle));
            }
        }

        #endregion

        public SalesItemDescriptionVM(InvoiceMainDatas InvoiceDtx, InvoiceData _InvoiceData)
        {
            this.InvoiceDtx = InvoiceDtx;
            InvoiceDtxSingle = _InvoiceData;
            // The load runs without the constructor waiting; Agentlist is replaced and announced
            // when the load finishes.
            agentload();
        }

        /// <summary>
        /// A missing access-limit or sales object hides agents.
        /// </summary>
        public bool ShowAgent => PelbevanPref._accessLimit?.sales?.ShowAgent == true;
        #region Agentlist
        private List<StaffDb> _agentlist;
        public List<StaffDb> Agentlist
        {
            get => _agentlist ?? (_agentlist = new List<StaffDb>());
            set
            {
                if (_agentlist == value) return;
                _agentlist = value;
                OnPropertyChanged(nameof(Agentlist));
            }
        }

        #endregion


        private async Task agentload()
        {
            Agentlist.Clear();
            await PelbevanPref._hrmModel.LoadEmployeeList();
            // ToList yields a new instance, so the setter's reference check passes and raises a
            // change.
            Agentlist = PelbevanPref._hrmModel.staffAgents.ToList();
            OnPropertyChanged(nameof(this.Agentlist));
        }
        #region GridpriceBool
        [ObservableProperty]
        private bool _gridpriceBool = PelbevanPref._accessLimit?.sales?.priceChange == true ? true : false;

        #endregion

        #region QuickAddon
        [ObservableProperty]
        private string _quickAddon = string.Empty;

        #endregion
        #region CloseFn
        private Action _closeFn;
        [JsonIgnore]
        public Action CloseFn
        {
            get => _closeFn;
            set => _closeFn = value;
        }

        #endregion
        #region AddonBtn
        [JsonIgnore]
        public IAsyncCommand AddonBtn => new RelayCommandAsync(AddonClick);
        #endregion
        #region DoneBtn
        [JsonIgnore]
        public ICommand DoneBtn => new RelayCommand(DoneClick);

        private void DoneClick(object obj)
        {
            CloseFn?.Invoke();
        }
        #endregion
        #region ChkBoxBtn
        [JsonIgnore]
        public ICommand ChkBoxBtn => new RelayCommand(_ =>
        {
            // Passes both the invoice and the line so the helper can act on the line within its
            // invoice.
            PelbeVanInvoiceHelper.ToggleAddon(InvoiceDtx, InvoiceDtxSingle);
        });
        #endregion

        private async Task AddonClick(object obj)
        {
            // Quick add-ons are always priced 0, and the duplicate check compares against that
            // same price.
            double price = 0;
            if (string.IsNullOrEmpty(QuickAddon))
            {
                MessageBox2.GetService().Alert("Add-on name should not be blank!");
                return;
            }
            // An entry counts as a duplicate only when its Desc is an exact, case-sensitive match
            // and its Price is 0.
            if (_InvoiceDtxSingle.item_More.SCat.Where(x => x.Desc == QuickAddon && x.Price == price).Count() == 0)
            {
                _InvoiceDtxSingle.item_More.AddSCat(new ServiceCategory { Desc = QuickAddon, Price = price });
                string serializedc = PelbeVanDb.MEs(JsonConvert.SerializeObject(_InvoiceDtxSingle.item_More, ZendeRixHelper.JsonSettings));
                // All serves as a loop; the predicate always returns true, so every item is
                // visited and each one whose uidx matches gets its own deep copy.
                ItemsModel._itemList.ItemList.All(x =>
                {
                    if (x.uidx == _InvoiceDtxSingle.uid)
                    {
                        x.moredetails = _InvoiceDtxSingle.item_More.DeepCopy(true);
                    }
                    return true;
                });
                string uid = PelbeVanDb.MEs(_InvoiceDtxSingle.uid);
                // The serialized details and the uid are both passed through MEs before being
                // placed in the statement.
                await PelbeVanDb.MySQLWorkAsync("UPDATE `items` SET `moredetails` = '" + serializedc + "' where UID='" + uid + "';");
                // The name is cleared only after a successful add, so after a duplicate alert the
                // text stays for editing.
                QuickAddon = string.Empty;
            }
            else
            {
                MessageBox2.GetService().Alert("Add-on already exists!");
            }
        }
    }
}
