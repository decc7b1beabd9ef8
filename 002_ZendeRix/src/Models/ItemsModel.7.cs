/*
 * Unit-of-measure selection, edit-binding refresh, reset and copying for one stock transfer line,
 * which gets its item, units and extra details (moredetails) from other parts of the class. Before
 * editing, EnsureQtyUnitsForEdit loads the unit list if needed, and SyncUoMReference then points
 * moredetails.UoM at a matching instance in qtyUnits. SetSelectedItemSilent and ShallowCopy write
 * the item backing field directly. RestoreInhouseLocationDetails matches a stored location id or
 * name against InhouseLocations. Dispose and Disp clear the line so it can be reused.
 */
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.SalesModel;

namespace ZendeRix.Models;

public partial class ItemsModel
{
    public partial class StockTransSingle : IDisposable, INotifyPropertyChanged
    {
        private string _id = string.Empty;
        private string _uid = string.Empty;
        private string _itemname = string.Empty;
        private string _size = string.Empty;
        private string _Brand = string.Empty;
        /// <summary>
        /// Quantity and Ctn start at 1, not 0, and Dispose puts both back to 1.
        /// </summary>
        private double _quantity = 1;
        private double _Ctn = 1;
        private string _location = string.Empty;
        private DateTime _transferdate = DateTime.Today;

        /// <summary>
        /// Direction defaults to "Out", and Dispose restores that value.
        /// </summary>
        private string _inout = "Out";
        private string _reff = string.Empty;
        private string _note = string.Empty;
        private string _locref = string.Empty;
        private string _fromd = string.Empty;
        private string _status = string.Empty;
        private string _transferid = string.Empty;
        private string _settlement = string.Empty;
        private string _ArticleNo = string.Empty;
        private string _color = string.Empty;
		private string _itemSearchKey = string.Empty;

        [JsonIgnore]
        private ObservableCollection<InvoiceDataQtyUnits> _qtyUnits = new ObservableCollection<InvoiceDataQtyUnits>();

        /// <summary>
        /// Points moredetails.UoM at an instance inside qtyUnits, not the saved object, so the
        /// selection matches one of the listed items by reference. Matching tries name and Conv
        /// first, then name alone (case-insensitive), then the first unit. If qtyUnits is empty the
        /// saved unit is kept.
        /// </summary>
        private void SyncUoMReference(InvoiceDataQtyUnits? savedUoM)
        {
            // With no saved unit, the line takes the first listed unit, or null if the list is
            // empty. Only SelectedQtyUnit is raised on this path.
            if (savedUoM == null)
            {
                moredetails.UoM = qtyUnits.FirstOrDefault();
                OnPropertyChanged(nameof(SelectedQtyUnit));
                return;
            }

            moredetails.UoM =
                qtyUnits.FirstOrDefault(x =>
                    string.Equals(x.UoM, savedUoM.UoM, StringComparison.OrdinalIgnoreCase) &&
                    x.Conv == savedUoM.Conv)
                ??
                qtyUnits.FirstOrDefault(x =>
                    string.Equals(x.UoM, savedUoM.UoM, StringComparison.OrdinalIgnoreCase))
                ??
                qtyUnits.FirstOrDefault() ?? savedUoM;

            OnPropertyChanged(nameof(SelectedQtyUnit));
            OnPropertyChanged(nameof(IsUomLine));
            OnPropertyChanged(nameof(UomDisplayName));
        }

        public void EnsureQtyUnitsForEdit()
        {
            // When units are already loaded, or there is no item to load them for, only the
            // existing UoM reference is re-matched.
            if (qtyUnits.Any() || SelectedItem == null)
            {
                SyncUoMReference(moredetails?.UoM);
                OnPropertyChanged(nameof(SelectedUoM));
                OnPropertyChanged(nameof(SelectedQtyUnit));
                return;
            }

            // Copies the unit before ReloadUoM so the match below uses its name and Conv as they
            // were before reloading.
            var savedUoM = moredetails?.UoM?.ShallowCopy();

            ReloadUoM();
            SyncUoMReference(savedUoM);

            OnPropertyChanged(nameof(SelectedUoM));
            OnPropertyChanged(nameof(SelectedQtyUnit));
        }

        /// <summary>
        /// Raises change notifications for every edit-related binding, including the qtyUnits
        /// collection itself, so a view can refresh all of them together.
        /// </summary>
        public void NotifyEditBindings()
        {
            OnPropertyChanged(nameof(qtyUnits));
            OnPropertyChanged(nameof(SelectedUoM));
            OnPropertyChanged(nameof(SelectedQtyUnit));
            OnPropertyChanged(nameof(moredetails));
            OnPropertyChanged(nameof(stock));
            OnPropertyChanged(nameof(IsUomLine));
            OnPropertyChanged(nameof(UomDisplayName));
        }

        /// <summary>
        /// Example: quantity 3 with priceqty 12.5 gives 37.5. Multiplying by BPrice works the same
        /// way in the next property.
        /// </summary>
        [JsonIgnore]
        public double TotalSellingWTax => quantity * priceqty;

        [JsonIgnore]
        public double TotalBuyingWTax => quantity * BPrice;

        /// <summary>
        /// Clears only the variant and cost fields. The id, name, quantity, prices and location are
        /// kept.
        /// </summary>
        public void Disp()
        {
            uid = string.Empty;
            BPrice = 0;
            Brand = string.Empty;
            color = string.Empty;
            size = string.Empty;
            ArticleNo = string.Empty;
        }

        /// <summary>
        /// Returns every field to its initial value. The instance stays usable afterwards.
        /// </summary>
        public void Dispose()
        {
            id = string.Empty;
            uid = string.Empty;
            itemname = string.Empty;
            size = string.Empty;
            Brand = string.Empty;
            Ctn = 1;
            quantity = 1;
            stock = 0;
            location = string.Empty;
            transferdate = DateTime.Today;
            priceqty = 0;
            inout = "Out";
            reff = string.Empty;
            note = string.Empty;
            ArticleNo = string.Empty;
            discount = 0;
            locref = string.Empty;
            fromd = string.Empty;
            color = string.Empty;
            status = string.Empty;
            transferid = string.Empty;
            settlement = string.Empty;
            BPrice = 0;

            // moredetails is disposed but not replaced, so later code still finds the same object.
            moredetails?.Dispose();

            isEditing = false;
            // Clears the list in place, so any view bound to qtyUnits sees it empty out.
            qtyUnits.Clear();
			SelectedItem = null;

			OnPropertyChanged(nameof(VariantDisplayName));
			OnPropertyChanged(nameof(VariantNameWithCode));
			OnPropertyChanged(nameof(UomDisplayName));
			OnPropertyChanged(nameof(TaxPercent));
			OnPropertyChanged(nameof(SellingWTaxTotal));

        }

        public void SetSelectedItemSilent(ItemsMain? item)
        {
            // The same reference returns at once, so no notifications are raised.
            if (_selectedItem == item)
                return;

            // Writes the backing field, which bypasses the SelectedItem setter. When item is null,
            // the uid, name, size and brand from the previous item are left as they were.
            _selectedItem = item;

            if (item != null)
            {
                uid = item.uidx;
                itemname = item.Name;
                ItemNaneSearchKey = item.Name;
                size = item.size;
                Brand = item.Brand;
            }

            OnPropertyChanged(nameof(SelectedItem));
            OnPropertyChanged(nameof(VariantDisplayName));
            OnPropertyChanged(nameof(VariantNameWithCode));
        }

        public void RestoreInhouseLocationDetails()
        {
            if (moredetails == null)
                return;

            moredetails.LocId = NormalizeStoredLocationId(moredetails.LocId);

            // A stored id takes priority. If it matches no location, LocName is left unchanged.
            if (!string.IsNullOrEmpty(moredetails.LocId))
            {
                var location = InhouseLocations.FirstOrDefault(x => x.Id == moredetails.LocId);

                if (location != null)
                    moredetails.LocName = location.Location;

                return;
            }

            // With no id, the name is looked up instead. An empty name or "Main Stock" means
            // nothing is looked up.
            if (!string.IsNullOrEmpty(moredetails.LocName) &&
                !moredetails.LocName.Equals("Main Stock", StringComparison.OrdinalIgnoreCase))
            {
                var location = InhouseLocations.FirstOrDefault(x => x.Location.Equals(moredetails.LocName, StringComparison.OrdinalIgnoreCase));

                if (location != null)
                {
                    moredetails.LocId = location.Id;
                    moredetails.LocName = location.Location;
                }
            }
        }

        private static string NormalizeStoredLocationId(string? locId)
        {
            if (string.IsNullOrWhiteSpace(locId))
                return string.Empty;

            // Example: " LC_12 " becomes "12", and "lc_5" becomes "5" because the prefix test
            // ignores case. Null or whitespace input gives an empty string.
            locId = locId.Trim();

            if (locId.StartsWith("LC_", StringComparison.OrdinalIgnoreCase))
                locId = locId.Substring(3);

            return locId;
        }

        public StockTransSingle ShallowCopy()
        {
            // Copies the nested objects before cloning, because MemberwiseClone would share them
            // with this instance.
            var moreDetailsCopy = moredetails?.ShallowCopy();
            var qtyUnitsCopy = qtyUnits.Select(x => x.ShallowCopy()).ToList();
            var selectedUoMCopy = moreDetailsCopy?.UoM?.ShallowCopy();
            var selectedItemCopy = SelectedItem?.ShallowCopy(true);

            var stockCopy = stock;
            var quantityCopy = quantity;
            var bPriceCopy = BPrice;
            var priceQtyCopy = priceqty;

            var copy = (StockTransSingle)this.MemberwiseClone();

            // Gives the copy its own collection. Otherwise the clone would add to the source's
            // list.
            copy.qtyUnits = new ObservableCollection<InvoiceDataQtyUnits>();
            foreach (var item in qtyUnitsCopy)
                copy.qtyUnits.Add(item);

            // The backing field is set directly, so the SelectedItem setter does not run on the
            // copy.
            copy._selectedItem = selectedItemCopy;
            copy.moredetails = moreDetailsCopy ?? new stockTransferMore();

            // Points the copy's UoM at a unit in the copy's own list, not the source's. With no
            // saved unit, the first copied unit is used.
            copy.SyncUoMReference(selectedUoMCopy);

            // Writes the figures captured before cloning back after the UoM sync, so the copy
            // keeps the source's stock, quantity and prices.
            copy.stock = stockCopy;
            copy.quantity = quantityCopy;
            copy.BPrice = bPriceCopy;
            copy.priceqty = priceQtyCopy;

            return copy;
        }
    }
}
