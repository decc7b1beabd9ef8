/*
 * Shows one item's details in a user control and lets the user reopen the search drawer, edit the
 * item or disable it. The nested view model is the DataContext, and assigning ItemTemp drives
 * everything else: it raises change notifications, closes the drawer and starts two async stock
 * loads, one from the local summary and one from the central sync search. Each load keeps a busy
 * flag and reads the request key it started with. When it ends, it compares that key with the
 * current one and restarts if a newer selection arrived meanwhile.
 */
using PelbeVan.Items;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.ViewModel.ITEMS
{
	/// <summary>
	/// Interaction logic for ItemDetails.xaml
	/// </summary>
	public partial class ItemDetails : UserControl
	{
		/// <summary>
		/// The control creates this view model and makes it its DataContext, so the bindings and
		/// the click handlers work on the same instance.
		/// </summary>
		public ItemDetailsVM VM = new ItemDetailsVM();

		public ItemDetails()
		{
			InitializeComponent();
			this.DataContext = VM;

		}

		private void btnOpenSearch_Click(object sender, RoutedEventArgs e)
		{
			// The drawer is closed again by OnItemsTempChanged when an item is picked.
			VM.BottomDrawer = true;
		}

		private void CloseTheWindow()
		{
			Window win = Window.GetWindow(this);
			if (win != null) win.Close();
		}

		private void btnEdit_Click(object sender, RoutedEventArgs e)
		{
			if (VM.ItemTemp == null) return;
			// The uid is read before the window closes and is then passed to the edit service.
			var uid = VM.ItemTemp.uidx;
			CloseTheWindow();
			ZendeRix.cs.PelbeVanItemHelper2.GetService().OpenEditItem(uid);
		}

		private async void btnDisable_Click(object sender, RoutedEventArgs e)
		{
			if (VM.ItemTemp == null) return;

			string ID = VM.ItemTemp.uidx;

			ZendeRix.Constants.MessageBoxResult res = await cs.MessageBox1.ShowMD("Are you sure want to disable `" + VM.ItemTemp.Name + "`?", "Item Disable", ZendeRix.Constants.MessageBoxButton.YesNo);

			// Only a Yes answer runs the update. The UID is escaped, and a null UID becomes an
			// empty string.
			if (res == ZendeRix.Constants.MessageBoxResult.Yes)
			{
				ZendeRix.cs.PelbeVanDb.MySQLWork
					("UPDATE items SET v='dis' WHERE `UID`='"
					+ MySql.Data.MySqlClient.MySqlHelper.EscapeString(ID ?? "") + "'",
					"Disabled", "");
			}
			// The items are reloaded and the window closed whatever the answer was.
			await ZendeRix.cs.PelbeVanItemHelper.LoadItems();
			CloseTheWindow();
		}
		public class ItemDetailsVM : INotifyPropertyChanged
		{
			public event PropertyChangedEventHandler PropertyChanged;

			protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
			{
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
			#region properties
			private bool _BottomDrawer = true;
			public bool BottomDrawer
			{
				get { return _BottomDrawer; }
				set
				{
					if (_BottomDrawer == value) return;
					_BottomDrawer = value;
					OnPropertyChanged();
				}
			}
			private ZendeRix.Models.ItemsModel.ItemsMain _itemMain;
			public ZendeRix.Models.ItemsModel.ItemsMain ItemTemp
			{
				get { return _itemMain; }
				set
				{
					// Because this is a reference comparison, assigning the same object again
					// raises nothing and reloads no stock.
					if (_itemMain == value) return;
					_itemMain = value;
					OnItemsTempChanged();
				}
			}

			/// <summary>
			/// This value is computed from ItemTemp, so OnItemsTempChanged raises its notification
			/// by hand.
			/// </summary>
			public bool NoItemSelected
			{
				get { return ItemTemp == null; }
			}

			private void OnItemsTempChanged()
			{
				OnPropertyChanged(nameof(ItemTemp));
				OnPropertyChanged(nameof(NoItemSelected));
				// A null selection only sends notifications. The drawer and the loaded stock are
				// left as they were.
				if (ItemTemp == null) return;
				BottomDrawer = false;
				// These keys are stored before the loads start, so a load that is already running
				// can see that a newer item was chosen.
				StockCheckUid = ItemTemp.UID;
				StockCheckCentralSyncId = ItemTemp.moredetails.CentralSyncId;

				LoadLocalStock();
				LoadBranchStock();
			}

			private ZendeRix.Models.LargeQueryModel.StockGrouped _itemGrouped = new ZendeRix.Models.LargeQueryModel.StockGrouped();
			public ZendeRix.Models.LargeQueryModel.StockGrouped ItemGrouped
			{
				get { return _itemGrouped; }
				set
				{
					if (_itemGrouped == value) return;
					_itemGrouped = value;
					OnPropertyChanged();
				}
			}
			private bool _StockLoading = false;
			public bool StockLoading
			{
				get { return _StockLoading; }
				set
				{
					if (_StockLoading == value) return;
					_StockLoading = value;
					OnPropertyChanged();
				}
			}

			private string StockCheckUid = "";
			private async void LoadLocalStock()
			{
				// Only one local load runs at a time. A call made while one is running returns
				// here, and its key is picked up when the running load finishes.
				if (StockLoading) return;

				StockLoading = true;
				//SET IF ANY LATE COMMS COMES
				string uidToSearch = StockCheckUid;
				//RESET
				ItemGrouped = new();
				ItemGrouped.UID = uidToSearch;
				await ItemGrouped.LoadStockSummary();

				RecheckAnyLateLocalRequest(uidToSearch);
				if (ItemTemp == null) return;


				// The loaded totals are copied into the selected item's stock details.
				ItemTemp.moredetails.StockDetails.iQty = ItemGrouped.StockIn;
				ItemTemp.moredetails.StockDetails.sQty = ItemGrouped.StockOut;
				ItemTemp.moredetails.StockDetails.Stock = ItemGrouped.stock;

			}
			private void RecheckAnyLateLocalRequest(string uidToSearch)
			{
				StockLoading = false;
				//if any new request comes
				if (StockCheckUid != uidToSearch)
				{
					LoadLocalStock();
				}
			}

			public ObservableCollection<ZendeRix.Models.CentralItemStockRespose> BranchStock { get; set; } = new();
			private string StockCheckCentralSyncId = "";

			private bool _BranchStockLoading = false;
			public bool BranchStockLoading
			{
				get { return _BranchStockLoading; }
				set
				{
					if (_BranchStockLoading == value) return;
					_BranchStockLoading = value;
					OnPropertyChanged();
				}
			}

			private async void LoadBranchStock()
			{
				if (BranchStockLoading) return;

				BranchStockLoading = true;

				//SET IF ANY LATE COMMS COMES
				string centralSyncToSearch = StockCheckCentralSyncId;

				// The result comes back through the static CentralSyncStatic response, not as a
				// return value.
				await ZendeRix.cs.PelbeVanCentralSyncHelper.SearchCentralStock(centralSyncToSearch);


				//===KEEP CHECKING IF ANY REQUEST CAME
				RecheckAnyLateBranchRequest(centralSyncToSearch);

				// With no stock list, the previous BranchStock rows stay in place.
				if (ZendeRix.Models.CentralSyncStatic._centralSync._response.stock == null)
				{
					BranchStockLoading = false;
					return;
				}
				// Shallow copies are added, and then the shared list is cleared so the next search
				// starts empty.
				BranchStock.Clear();
				foreach (ZendeRix.Models.CentralItemStockRespose s in ZendeRix.Models.CentralSyncStatic._centralSync._response.stock)
				{
					BranchStock.Add(s.ShallowCopy());
				}
				ZendeRix.Models.CentralSyncStatic._centralSync._response.stock.Clear();

				BranchStockLoading = false;
			}
			private void RecheckAnyLateBranchRequest(string centralSyncToSearch)
			{
				BranchStockLoading = false;
				//if any new request comes
				if (StockCheckCentralSyncId != centralSyncToSearch)
				{
					LoadBranchStock();
				}
			}
			#endregion

		}
	}
}
