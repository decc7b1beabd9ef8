/*
 * View model for a form that records damaged stock against an inventory item. LoadData copies an
 * existing entry for editing and takes a snapshot of its stock-out, while a new entry starts from
 * an empty lazily created list. AddFn writes the entry as a negative-quantity inventory row, logs
 * it, and passes the new stock-out and the snapshot to the stock-availability helpers before
 * closing. The status choices come from the damagestatusadd table plus two fixed values. The
 * status plus and delete buttons change that table and then reload the list. The view supplies the
 * CloseAction, quantityFocus and Status_SelectedIndex callbacks.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.Models;
using static ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.Sealed;
using ZendeRix.cs;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using ZendeRix.Constants;

namespace ZendeRix.VM.Stock
{
	public partial class DamageaddVM : ObservableObject
	{
		/// <summary>
		/// AddVis and EditVis select which buttons show: the form starts in add mode, LoadData
		/// switches to edit mode and a successful save switches back.
		/// </summary>
		[ObservableProperty]
		bool addVis = true;

		[ObservableProperty]
		bool editVis;

		InvetoryModel.InvetoryList _invetorylist;

		/// <summary>
		/// Holds the stock-out records taken when an existing entry is loaded; it stays empty when
		/// the form opens for a new entry.
		/// </summary>
		private List<StockAvailableModel> _previousStockAvailable;

		public DamageaddVM()
		{
			LoadItems();
			loadstatus();
		}

		public InvetoryModel.InvetoryList invetorylist
		{
			get => _invetorylist ??= new();
			set
			{
				if (_invetorylist != value)
				{
					_invetorylist = value;
				}
				// Change is raised even when the same reference is assigned, so reassigning the
				// current object still refreshes bindings.
				OnPropertyChanged(nameof(invetorylist));
			}
		}

		public List<StockAvailableModel> PreviousStockAvailable
		{
			get => _previousStockAvailable ??= new List<StockAvailableModel>();
			set
			{
				if (_previousStockAvailable != value)
				{
					_previousStockAvailable = value;
				}
				OnPropertyChanged(nameof(PreviousStockAvailable));
			}
		}

		//-----------------------List Declarations-----------------------//

		private ObservableCollection<string> _statusList;
		public ObservableCollection<string> StatusList
		{
			get => _statusList ??= new();
			set
			{
				_statusList = value;
			}
		}

		/// <summary>
		/// Set by the view and invoked after each status read from the database, so the view can
		/// restore its selection while the list fills.
		/// </summary>
		[JsonIgnore]
		public Action Status_SelectedIndex { get; set; }

		//-----------------------Button Commands-----------------------//

		[JsonIgnore]
		public ICommand StatusPlusBtn
		{
			get
			{
				// Each read of a command property builds a new command instance.
				return new RelayCommand(StatusPlusFn);
			}
		}

		[JsonIgnore]
		public IAsyncCommand DeleteBtn
		{
			get
			{
				return new RelayCommandAsync(DeleteBtnFn);
			}
		}

		[JsonIgnore]
		public IAsyncCommand AddBtn
		{
			get
			{
				return new RelayCommandAsync(AddFn);
			}
		}

		[JsonIgnore]
		public ICommand CloseBtn
		{
			get
			{
				return new RelayCommand(CloseFn);
			}
		}

		/// <summary>
		/// Hooks set by the view; every call site null-checks them, so an unset hook is simply
		/// skipped.
		/// </summary>
		public Action quantityFocus { get; set; }
		public Action CloseAction { get; set; }

		public void LoadData(InvetoryModel.InvetoryList InventorySingle)
		{
			// Works on a copy so edits leave the caller's entry untouched until saved; the shallow
			// copy is followed by explicit copies of the item's fields and separate copies of
			// invModel and TempSelectedItem.
			invetorylist = InventorySingle.ShallowCopy();
			invetorylist._invetoryitem.SlNo = InventorySingle._invetoryitem.SlNo;
			invetorylist._invetoryitem.invModel = InventorySingle._invetoryitem.invModel?.ShallowCopy();
			invetorylist._invetoryitem.TempSelectedItem = InventorySingle._invetoryitem.TempSelectedItem?.ShallowCopy(true);
			invetorylist._invetoryitem.Qty = InventorySingle._invetoryitem.Qty;
			invetorylist._invetoryitem.Notes = InventorySingle._invetoryitem.Notes;
			invetorylist._invetoryitem.Ref = InventorySingle._invetoryitem.Ref;
			invetorylist._invetoryitem.Date = InventorySingle._invetoryitem.Date;
			invetorylist._invetoryitem.BuyingPriceDummy = InventorySingle._invetoryitem.BuyingPriceDummy;
			invetorylist._invetoryitem.ItemSellingPrice = InventorySingle._invetoryitem.ItemSellingPrice;
			invetorylist._invetoryitem.uid = InventorySingle._invetoryitem.uid;
			// Supplier is taken from the list level of the source, not from its item.
			invetorylist._invetoryitem.Supplier = InventorySingle.Supplier;
			if (invetorylist._invetoryitem.invModel != null && InventorySingle._invetoryitem.invModel != null)
			{
				invetorylist._invetoryitem.invModel.Remarks = InventorySingle._invetoryitem.invModel.Remarks;
			}
			// Edit is passed to the user log on save, so the log records an edit rather than a new
			// entry.
			invetorylist.Edit = true;
			// The snapshot is taken before any user change, so it holds the quantity originally
			// saved.
			PreviousStockAvailable.Add(CreateDamageStockUpdate(invetorylist._invetoryitem));
			EditVis = true; AddVis = false;
		}

		public void CloseFn(object obj)
		{
			CloseAction?.Invoke();
		}

		async Task AddFn(object obj)
		{
			try
			{
				// An entry with no uid has no item chosen, and the user is told to fill all
				// fields.
				if (!string.IsNullOrEmpty(invetorylist._invetoryitem.uid))
				{
					// A zero quantity is rejected and focus is moved back to the quantity input.
					if (invetorylist._invetoryitem.Qty == 0)
					{
						MessageBox2.GetService().ShowI("Please Enter Qty", "", 2);
						quantityFocus?.Invoke();
						return;
					}
					// InvId 0 means no number has been given yet, so a Damage-mode number pair is
					// fetched; an edited entry keeps its own numbers.
					if (invetorylist.InvId == 0)
					{
						(invetorylist.InvId, invetorylist.InvNo) = await PelbeVanInventoryHelper.SetPurchaseNo(PurchaseMode.Damage);
					}
					// The item details are stored as JSON in the moredetails column.
					string invModel = JsonConvert.SerializeObject(invetorylist._invetoryitem.invModel, ZendeRixHelper.JsonSettings); ;
					// Deleting by slno before the insert makes a save of an edited entry replace
					// its row. The quantity is stored negated, so a damage of 5 is written as -5,
					// and text fields pass through MEs.
					var sql = $@"DELETE FROM inventory WHERE slno = '{invetorylist._invetoryitem.SlNo}';
						INSERT INTO `inventory` (`uid`, `Date`, `Itemname`, `ItemBuyingPrice`, `ItemSellingPrice`, 
						`supplier`, `Qty`, `TotalPrice`, `BillNo`, `InvNo`,`InvId`, `DDate`, `SDate`, `mrp`, `Notes`, `Ref`,`Mode`, `moredetails`) VALUES 
						('{PelbeVanDb.MEs(invetorylist._invetoryitem.uid)}', '{invetorylist._invetoryitem.Date.ToString("yyyy-MM-dd HH:mm:ss")}', 
						'{PelbeVanDb.MEs(invetorylist._invetoryitem.Itemname)}', '{invetorylist._invetoryitem.BuyingPriceDummy}', 
						'{invetorylist._invetoryitem.ItemSellingPrice}', 'Damage', '{invetorylist._invetoryitem.Qty * -1}', 
						'{invetorylist._invetoryitem.TotalPrice}', 'Damage', '{invetorylist.InvNo}','{invetorylist.InvId}', '{invetorylist._invetoryitem.Date.ToString("yyyy/MM/dd")}', 
						'{invetorylist._invetoryitem.Date.ToString("yyyy/MM/dd")}', '{invetorylist._invetoryitem.MRP}','{PelbeVanDb.MEs(invetorylist._invetoryitem.Notes)}', 
						'{PelbeVanDb.MEs(invetorylist._invetoryitem.Ref)}','Damage', '{PelbeVanDb.MEs(invModel)}');";
					if (await PelbeVanDb.MySQLWorkAsync(sql))
					{
						MessageBox2.GetService().ShowS("Damage added succesfully", "", 2);
					}
					else
					{
						// When the write fails, the form stays open and stock availability is left
						// unchanged.
						return;
					}
					await PelbeVanItemHelper.InsertUserLogs(_invetorylist.InvNo, _invetorylist.totalSum, "Damage", "inventory", "Damage", _invetorylist.Edit, "", "", "", "");
					// The stock-out built from the saved item and the snapshot from LoadData go to
					// ComparePrevStockAvailable, and its result is what UpdateStockAvailable
					// receives.
					List<StockAvailableModel> currentStockAvailable = new() { CreateDamageStockUpdate(_invetorylist._invetoryitem) };
					currentStockAvailable = PelbeVanItemHelper.ComparePrevStockAvailable(PreviousStockAvailable, currentStockAvailable);
					await PelbeVanItemHelper.UpdateStockAvailable(currentStockAvailable);
					EditVis = false; AddVis = true;
					OnPropertyChanged(nameof(EditVis));
					OnPropertyChanged(nameof(AddVis));
					// Clears the entry after a save, before the form closes.
					invetorylist.Dispose();
					invetorylist._invetoryitem.Dispose();
					invetorylist._invetoryitem.Notes = "";
					invetorylist._invetoryitem.TempSelectedItem = new();
					CloseAction?.Invoke();
				}
				else
				{
					MessageBox2.GetService().Show("fill all fields", "");
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Show(ex.Message, "");
			}
		}

		async Task DeleteBtnFn(object obj)
		{
			// Nothing is deleted unless the user answers Yes.
			if (await MessageBox2.GetService().ShowMD("Are you sure want delete this?", "Confirm Deletion", MessageBoxButton.YesNo, MessageBoxImage.None, false) == MessageBoxResult.Yes)
			{
				try
				{
					// Removes the status rows whose value equals the entry's Ref, then reloads the
					// list.
					await PelbeVanDb.MySQLWorkAsync("Delete From `damagestatusadd`  where `status`='" + PelbeVanDb.MEs(invetorylist._invetoryitem.Ref) + "';", "Deleted", "");
					await loadstatus();
				}
				catch (Exception ex)
				{
					MessageBox2.GetService().ShowMD(ex.Message, "", MessageBoxButton.OK, MessageBoxImage.None, false);
				}
			}
		}

		void StatusPlusFn(object obj)
		{
			// After the status-add helper runs, the list is reloaded so a new status shows up.
			ZendeRix.cs.PelbeVanMainHelper2.GetService().damagestatusadd();
			loadstatus();
			OnPropertyChanged(nameof(StatusList));
		}

		private void AddStatuslist(string status)
		{
			StatusList.Add(status);
			OnPropertyChanged(nameof(StatusList));
		}

		/// <summary>
		/// Builds the stock-out record for one item. Variant, batch and location ids are set only
		/// when present. A location "7" becomes "LC_7", while "LC_7" is kept as it is.
		/// </summary>
		private static ZendeRix.Models.StockAvailableModel CreateDamageStockUpdate(ZendeRix.Models.InvetoryModel.InvetoryItem item) {
			var stockUpdate = new ZendeRix.Models.StockAvailableModel {
				UID = item.uid,
				Stock_out = item.Qty
			};
			if (item.invModel == null) {
				return stockUpdate;
			}
			if (item.invModel.VIdx != 0)
				stockUpdate.Variant_id = item.invModel.VIdx.ToString();
			if (!string.IsNullOrEmpty(item.invModel.Batch?.BatchNo))
				stockUpdate.Batch_id = item.invModel.Batch.BatchNo;
			if (!string.IsNullOrEmpty(item.invModel.LocationId))
				stockUpdate.Loc_id = item.invModel.LocationId.StartsWith("LC_", StringComparison.Ordinal)
					? item.invModel.LocationId
					: $"LC_{item.invModel.LocationId}";
			return stockUpdate;
		}

		private async Task LoadItems()
		{
			await PelbeVanItemHelper.LoadItems();
		}

		//----------------Load Status-------------//
		public async Task loadstatus()
		{
			try
			{
				// Cleared first so a reload does not duplicate entries.
				StatusList.Clear();

				var sql = "SELECT * FROM `damagestatusadd`";
				await foreach (var item in PelbeVanDb.MySQLStreamAsync(sql, rdr =>
				{
					return new Damagestatusadd
					{
						Status = rdr.GetString("status"),
					};

				}))
				{
					AddStatuslist(item.Status);
					Status_SelectedIndex?.Invoke();
				}

				// The two fixed statuses are appended after the database values on every load.
				StatusList.Add("Dead");
				StatusList.Add("Replaced");



			}
			catch
			{
				// Any failure while loading shows one message and leaves whatever was added before
				// the error.
				MessageBox2.GetService().ShowMD("Erorr in category Load", "", MessageBoxButton.OK, MessageBoxImage.None, false);
			}
		}
	}
}
