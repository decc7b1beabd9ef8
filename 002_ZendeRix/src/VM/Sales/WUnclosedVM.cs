/*
 * Drives a window that lists unpaid bills and edits the one currently loaded. The constructor
 * marks the window open, loads unpaid bills with the empty search key, and sets button visibility
 * from the access limits in PelbevanPref. Each command property builds a new RelayCommand on every
 * read. Item handlers do nothing when no row is selected and otherwise hand this view model and
 * the row to PelbeVanInvoiceHelper. Both save handlers choose a bill mode from Orderx.PrevMode,
 * reset it, save, call Dispose, and reload the full unpaid list.
 */
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ZendeRix.VM.Sales
{
	/// <summary>
	///  ViewModel for Sales Unclosed Window Data and operations
	/// </summary>
	public class WUnclosedVM : Models.SalesModel.InvoiceMainDatas
	{
		/// <summary>
		/// Starts empty, so the constructor's first load is unfiltered.
		/// </summary>
		string _UnclosedSearchKey = "";
		private bool _newInvoiceVis;
		private bool _VisPayLaterEdit;

		public WUnclosedVM()
		{
			UnclosedWindowOpen = true;
			PelbeVanInvoiceHelper.LoadUnpaidBills(UnclosedSearchKey);
			Cashierpower();
			// Both visibility flags are read from the permissions only here, so later permission
			// changes show up only if these are set again.
			if (PelbevanPref._accessLimit.dash.btnInvoice)
			{
				NewInvoiceVis = true;
			}
			else
			{
				NewInvoiceVis = false;
			}
		}
		public void Cashierpower()
		{
			// Any value of invEdit is copied straight into the flag.
			VisPayLaterEdit = PelbevanPref._accessLimit.sales.invEdit ? true : false;
		}
		public string UnclosedSearchKey
		{
			get => _UnclosedSearchKey; set
			{
				// Repeating the same key raises no change notification. The other two setters
				// notify on every assignment.
				if (_UnclosedSearchKey == value)
				{
					return;
				}

				_UnclosedSearchKey = value;
				OnPropertyChanged("UnclosedSearchKey");
			}
		}
		public bool NewInvoiceVis
		{
			get => _newInvoiceVis; set
			{
				_newInvoiceVis = value;
				OnPropertyChanged("NewInvoiceVis");
			}
		}
		public bool VisPayLaterEdit
		{
			get => _VisPayLaterEdit; set
			{
				_VisPayLaterEdit = value;
				OnPropertyChanged("VisPayLaterEdit");
			}
		}


		[JsonIgnore]
		public ICommand DeleteItemBtn
		{
			// A new RelayCommand is built each time the property is read.
			get { return new RelayCommand(DeleteItemClick, null); }
		}
		[JsonIgnore]
		public ICommand DBtn
		{
			get { return new RelayCommand(DItemClick, null); }
		}
		[JsonIgnore]
		public ICommand SubstractBtn
		{
			get { return new RelayCommand(SubtractClick, null); }
		}
		[JsonIgnore]
		public ICommand AddBtn
		{
			get { return new RelayCommand(AddClick, null); }
		}
		[JsonIgnore]
		public ICommand PBtn
		{
			get { return new RelayCommand(PricingClick, null); }
		}
		[JsonIgnore]
		public ICommand TBtn
		{
			get { return new RelayCommand(TClick, null); }
		}
		[JsonIgnore]
		public ICommand HBtn
		{
			get { return new RelayCommand(HClick, null); }
		}
		[JsonIgnore]
		public ICommand NewinvoicexBtn
		{
			// The command parameter is ignored and the literal "Bill1" is always passed.
			get { return new RelayCommand((e) => { NewinvoiceM("Bill1"); }, null); }
		}
		[JsonIgnore]
		public ICommand PayLaterEditBtn
		{
			get { return new RelayCommand(PayLaterEditClick, null); }
		}
		[JsonIgnore]
		public ICommand SearchBtn
		{
			get { return new RelayCommand(SearchClick, null); }
		}

		[JsonIgnore]
		public IAsyncCommand UnpaidSaveBtn
		{
			get => new RelayCommandAsync(async (x) => await UnpaidSaveClick(x), null);
		}

		[JsonIgnore]
		public IAsyncCommand UnpaidSavePrintBtn
		{
			get => new RelayCommandAsync(async (x) => await UnpaidSavePrintClick(x), null);
		}
		[JsonIgnore]
		public ICommand PayLaterReprintBtn
		{
			get { return new RelayCommand(PayLaterReprintClick, null); }
		}
		[JsonIgnore]
		public ICommand RestCustBtn
		{
			get { return new RelayCommand((e) => { PelbeVanInvoiceHelper2.GetService().ShowCustomerSearchDialog(this); }, null); }
		}
		[JsonIgnore]
		public IAsyncCommand RestDiscountBtn
		{
			get => new RelayCommandAsync(async (e) => { await PelbeVanInvoiceHelper.totaldicount(this); }, null);
		}

		[JsonIgnore]
		public ICommand UnclosedReloadBtn
		{
			get { return new RelayCommand(UnclosedReloadClick, null); }
		}
		[JsonIgnore]
		public ICommand CostToggleBtn
		{
			// Flips the flyout open or closed each time it runs.
			get { return new RelayCommand((e) => { IsFlyoutOpen = !IsFlyoutOpen; }, null); }
		}
		public ICommand PaymentMethodChange => new RelayCommand<string>(OnPaymentMethodChangeClick, null);
		/*=======================================================================================*/
		private void OnPaymentMethodChangeClick(string obj)
		{
			UI.showPayment = true;

			// The bool result is ignored. If obj does not parse, z keeps the default PaymentType
			// value and that is still passed on.
			Enum.TryParse(obj, out PaymentType z);
			invPay.MakeSureOnlyOneSelected(z);

			// If no payment flag is set after the selection, the helper restores a default method
			// so the bill always has a payment type.
			if (invPay.XBank == false && invPay.XCard == false && invPay.XCash == false && invPay.XDue == false && invPay.XPart == false && invPay.XUPI == false && invPay.XWallet == false)
			{
				PelbeVanInvoiceHelper.SetDefaultPaymentTMethod(invPay);
			}
		}

		private void HClick(object obj)
		{
			if (SelectedData == null)
			{
				return;
			}

			PelbeVanMainHelper2.GetService().PosItemHistory(this);
		}
		private void SearchClick(object obj)
		{
			PelbeVanInvoiceHelper.LoadUnpaidBills(UnclosedSearchKey);
		}
		private void UnclosedReloadClick(object obj)
		{
			// Clearing the key keeps the search box in line with the unfiltered reload on the next
			// line.
			UnclosedSearchKey = "";
			PelbeVanInvoiceHelper.LoadUnpaidBills("");
		}

		private void PayLaterReprintClick(object obj)
		{
			try
			{
				// Outside PayLater mode the click does nothing. Print errors are shown to the
				// user, not thrown.
				if (BillMode == BillMode.PayLater)
				{
					PrintBulid.PrintCoreBill(SettingsModel._PelbevanSet.form, SettingsModel._PelbevanSet.BillPrinter1, "sales_items", InvoiceNo);
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().ShowMD(ex.Message, "PayLater Print");
			}
		}

		private async Task UnpaidSavePrintClick(object obj)
		{
			// Bill1 is used unless PrevMode holds a saved mode. For example, PrevMode PosBill
			// saves as PosBill, and the reset below makes the next save fall back to Bill1.
			var newmode = BillMode.Bill1;

			if (Orderx.PrevMode != BillMode.Unknown)
			{
				newmode = Orderx.PrevMode;
			}

			Orderx.PrevMode = BillMode.Unknown;
			// Differs from UnpaidSaveClick only in passing true rather than false.
			await PelbeVanInvoiceHelper.PaySaveInvoice(this, true, newmode);

			// Dispose runs before the list reload, so the reload happens after this bill's state
			// is released.
			Dispose();
			UnclosedSearchKey = "";
			PelbeVanInvoiceHelper.LoadUnpaidBills("");
		}
		private async Task UnpaidSaveClick(object obj)
		{
			var newmode = BillMode.Bill1;

			if (Orderx.PrevMode != BillMode.Unknown)
			{
				newmode = Orderx.PrevMode;
			}

			Orderx.PrevMode = BillMode.Unknown;
			await PelbeVanInvoiceHelper.PaySaveInvoice(this, false, newmode);

			Dispose();
			UnclosedSearchKey = "";
			PelbeVanInvoiceHelper.LoadUnpaidBills(UnclosedSearchKey);
		}
		/// <summary>
		/// The method is async void, so the try block is the only place its errors, including those
		/// after the await, are handled.
		/// </summary>
		private async void PayLaterEditClick(object obj)
		{
			try
			{
				if (BillMode == BillMode.PayLater)
				{
					// POS modes are restored and the window opens. Any other previous mode becomes
					// Bill1, and trading buttons are set only after the window is shown.
					if (Orderx.PrevMode == BillMode.PosBill || Orderx.PrevMode == BillMode.PosOrder)
					{
						BillMode = Orderx.PrevMode;
						PelbeVanInvoiceHelper.ShowSalesWindow(this);
					}
					else
					{
						BillMode = BillMode.Bill1;
						PelbeVanInvoiceHelper.ShowSalesWindow(this);
						await PelbeVanInvoiceHelper.SetTradeWindowButtons(this);
					}
				}
			}
			catch (Exception ex)
			{
				MessageBox2.GetService().Debug(ex.Message, "PayLater Print");
			}
		}
		public void NewinvoiceM(string billlmode = "Bill1")
		{
			// After the helper starts a new invoice on this instance, a separate fresh model opens
			// the window. PosM picks the restaurant POS layout, otherwise the trading layout.
			PelbeVanInvoiceHelper.newinvoice(this, true);

			if (SettingsModel._PelbevanSet.PosM)
			{
				PelbeVanInvoiceHelper.ShowSalesWindow(new Models.SalesModel.InvoiceMainDatas(SalesWindowType.RestaurantPOS));
			}
			else
			{
				PelbeVanInvoiceHelper.ShowSalesWindow(new(SalesWindowType.Trading));
			}
		}

		private void TClick(object obj)
		{
			if (SelectedData == null)
			{
				return;
			}

			PelbeVanInvoiceHelper2.GetService().ShowItemDescription(SelectedData);
		}
		private void PricingClick(object obj)
		{
			if (SelectedData == null)
			{
				return;
			}

			PelbeVanInvoiceHelper.pricechenge(this, SelectedData);
		}
		private void AddClick(object obj)
		{
			var newSelectedInd = 0;

			if (SelectedData == null)
			{
				return;
			}

			var uniqid = SelectedData.uniqid;
			// The index is captured before UpdateQty and written back afterwards. If row 3 is
			// selected, adding one leaves DataIndex at 3.
			newSelectedInd = DataIndex;

			// Rows with an empty uniqid cannot be matched by UpdateQty, so they are skipped.
			if (uniqid == "")
			{
				return;
			}

			PelbeVanInvoiceHelper.UpdateQty(this, 1, SelectedData.uniqid);

			DataIndex = newSelectedInd;
		}
		private void SubtractClick(object obj)
		{
			// Only an invoice with rows can be decremented. The rest mirrors AddClick with a
			// change of -1.
			if (Data.Count > 0)
			{
				var uniqid = "";
				var newSelectedInd = 0;

				if (SelectedData == null)
				{
					return;
				}

				uniqid = SelectedData.uniqid;
				newSelectedInd = DataIndex;

				if (uniqid == "")
				{
					return;
				}

				PelbeVanInvoiceHelper.UpdateQty(this, -1, uniqid);

				DataIndex = newSelectedInd;
			}
		}
		private void DItemClick(object obj)
		{
			if (SelectedData == null)
			{
				return;
			}
			// The discount change for the selected row is handled entirely by the helper.
			PelbeVanInvoiceHelper.updatedisc(this, SelectedData);
		}
		private void DeleteItemClick(object obj)
		{
			if (SelectedData == null)
			{
				return;
			}
			// Removal goes through the helper, which receives both this view model and the
			// selected row.
			PelbeVanInvoiceHelper.deleteitem(this, SelectedData);
		}

	}
}
