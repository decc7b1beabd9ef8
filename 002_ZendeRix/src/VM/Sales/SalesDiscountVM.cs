/*
 * Runs a discount dialog that edits four linked invoice figures through text properties kept in
 * step with an InvoiceMainDatas model: final billing amount (field 0), discount without tax (1),
 * discount with tax (2) and discount percentage (3). Every text setter goes through
 * SetAndMaybeUpdateFromText, which parses, clamps and writes the value to the model only while the
 * view has marked that field as being edited. Model PropertyChanged events reformat the texts of
 * fields not being edited through SyncTextFromDouble. A depth counter marks these model-driven
 * text writes so they never flow back into the model. Step commands move a field by one currency
 * unit, end its editing and refresh all four texts. Detach drops the model subscription when the
 * dialog closes.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;
using System;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows.Input;

namespace ZendeRix.VM.Sales
{
	public partial class SalesDiscountVM : ObservableObject
	{
		/// <summary>
		/// Backing field; ClearDiscClick and Detach read it directly, so they skip the lazy
		/// creation done by the InvoiceDtx getter.
		/// </summary>
		private ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx;

		/// <summary>
		/// Generates TotalDisc; the constructor uses it to choose which layout callbacks run.
		/// </summary>
		[ObservableProperty]
		private bool totalDisc;

		private InvoiceData _selectedInvoice;

		// 当 UI 调用「总折扣带税金额」时需设为 true，容器取文本框并调用 Focus()
		private bool _focusTotalDiscountWithTax;

		/// <summary>Avoids re-entrancy when synchronizing Text from model (see GetDoubleForField).</summary>
		private int _syncTextFromModelDepth;

		/// <summary>Stable command instance for XAML CommandParameter="field,direction".</summary>
		private ICommand _discountSuffixStepCommand;

		public SalesDiscountVM(ZendeRix.Models.SalesModel.InvoiceMainDatas invoiceMainDatas, bool totalDisc, string uniqueId = "")
		{
			InvoiceDtx = invoiceMainDatas;
			TotalDisc = totalDisc;
			// Only a model that raises PropertyChanged keeps the texts updated after the dialog
			// opens.
			if (InvoiceDtx is System.ComponentModel.INotifyPropertyChanged pc)
			{
				pc.PropertyChanged += InvoiceDtx_PropertyChanged;
			}

			// Writes the four backing strings directly, so the unedited-text filter in
			// SetAndMaybeUpdateFromText cannot reject them.
			EnsureInitialText();

			// 打开对话框时聚焦「最终账单金额」文本框
			finalamountFocus?.Invoke();
			// When TotalDisc is true, grdMainWidth and colSingleWidth run and colTotalWidth is
			// skipped; otherwise only colTotalWidth runs.
			if (TotalDisc)
			{
				grdMainWidth?.Invoke();
				colSingleWidth?.Invoke();
				return;
			} 
			colTotalWidth?.Invoke();
		}

		/// <summary>
		/// 释放事件订阅，避免对话框关闭后 VM 或模型仍引用 UI / 引发异常或泄漏。
		/// </summary>
		public void Detach()
		{
			// Uses the backing field, so unsubscribing never creates a fresh model.
			if (_InvoiceDtx is System.ComponentModel.INotifyPropertyChanged pc)
			{
				pc.PropertyChanged -= InvoiceDtx_PropertyChanged;
			}
		}

		public InvoiceMainDatas InvoiceDtx
		{
			// Lazily creates an empty model, so bindings and the field helpers never see null.
			get => _InvoiceDtx ??= new InvoiceMainDatas();
			set
			{
				// Compares references, so assigning the same instance raises no notification.
				if (_InvoiceDtx == value) return;
				_InvoiceDtx = value;
				OnPropertyChanged(nameof(InvoiceDtx));
			}
		}

		public InvoiceData SelectedInvoice
		{
			get => _selectedInvoice;
			set
			{
				_selectedInvoice = value;
				OnPropertyChanged(nameof(SelectedInvoice));
			}
		}

		/// <summary>
		/// 由容器设为 true 时，会请求聚焦「总折扣带税金额」文本框；调用方应将其重置为 false。
		/// </summary>
		public bool FocusTotalDiscountWithTax
		{
			get => _focusTotalDiscountWithTax;
			set
			{
				// Raises a notification on every assignment, even when the value is unchanged.
				_focusTotalDiscountWithTax = value;
				OnPropertyChanged(nameof(FocusTotalDiscountWithTax));
			}
		}

		/// <summary>
		/// Callbacks supplied by the view; JsonIgnore keeps them out of System.Text.Json
		/// serialization.
		/// </summary>
		[JsonIgnore]
		public Action finalamountFocus { get; set; }

		[JsonIgnore]
		public Action grdMainWidth { get; set; }

		[JsonIgnore]
		public Action colSingleWidth { get; set; }

		[JsonIgnore]
		public Action colTotalWidth { get; set; }

		[JsonIgnore]
		public Action CloseFn { get; set; }

		[JsonIgnore]
		public ICommand ClearDiscBtn => new RelayCommand(ClearDiscClick);
		[JsonIgnore]
		public ICommand DoneBtn => new RelayCommand(_ => CloseFn?.Invoke());

		/// <summary>
		/// 折扣表单 TextBox.PreviewTextInput：仅允许数字与小数点。
		/// </summary>
		public static bool IsInvalidDiscountNumericInput(string text)
		{
			// Returns true when the text holds any character other than a digit or a dot, so "1a"
			// is rejected and "12.5" passes; null counts as empty and passes. More than one dot is
			// not caught here.
			return Regex.IsMatch(text ?? "", @"[^0-9.]");
		}

		private void ClearDiscClick(object obj)
		{
			// Clearing fires model change events, and InvoiceDtx_PropertyChanged reformats the
			// texts of fields that are not being edited.
			_InvoiceDtx.ClearDiscount();
			MessageBox2.GetService().ShowI("Discount Cleared!", "Done", 2);
		}

		[JsonIgnore]
		public ICommand DiscountSuffixStepCommand => _discountSuffixStepCommand ??= new RelayCommand(OnDiscountSuffixStep);

		/// <summary>
		/// 最小货币单位步进 ±1（如新元 0.01，JPY 1），clamp 到 [min,max] 的最近网格；至边界或步后数值不变则 noop=true。
		/// </summary>
		private static double StepCurrencyMinorUnits(double cur, int dir, int moneyDec, double min, double max, out bool noop)
		{
			// Works in whole multiples of 10^moneyDec to avoid floating drift, but the step is
			// (long)u, which is one whole currency unit. Example: moneyDec 2, cur 9.50, dir +1,
			// max 10 gives mCur 950, t 1050, clamped to 1000, returns 10.00. With moneyDec 0, the
			// step is 1.
			noop = false;
			if (moneyDec < 0)
				moneyDec = 0;
			double u = Math.Pow(10, moneyDec);
			long mCur = (long)Math.Round(cur * u, MidpointRounding.AwayFromZero);
			long mMin = (long)Math.Round(min * u, MidpointRounding.AwayFromZero);
			long mMax = (long)Math.Round(max * u, MidpointRounding.AwayFromZero);
			// An inverted range collapses to min, so any step lands on min.
			if (mMax < mMin)
				mMax = mMin;
			long one = (long)u;
			long t = mCur + dir * one;
			t = Math.Clamp(t, mMin, mMax);
			// A step clamped back onto the current value, such as one taken at max, reports noop
			// so the caller writes nothing.
			if (t == mCur)
			{
				noop = true;
				return mCur / u;
			}

			return t / u;
		}

		/// <summary>
		/// 按 CurrencyDecimal 位数（如 JPY=0、新元=2）将数值格式化为文本。
		/// </summary>
		private string FormatDoubleForText(double value, int dec)
		{
			// Rounds away from zero before formatting with the invariant culture, so the separator
			// is always a dot, matching the input filter. Examples: 1.5 with dec 0 gives "2"; 3.1
			// with dec 2 gives "3.10".
			value = Math.Round(value, dec, MidpointRounding.AwayFromZero);
			if (dec <= 0)
				return value.ToString("0", CultureInfo.InvariantCulture);
			return value.ToString("0." + new string('0', dec), CultureInfo.InvariantCulture);
		}

		public void SelectFromList(string uniqueId)
		{
			// An empty id or an id with no matching line leaves the selection unchanged.
			if (string.IsNullOrEmpty(uniqueId) || InvoiceDtx == null) return;
			var item = InvoiceDtx.Data.FirstOrDefault(x => x.uniqid == uniqueId);
			if (item == null) return;
			SelectedInvoice = item;
			// Setting false and then true produces a fresh change to true, so a listener that only
			// reacts to true fires again even if the flag was already true.
			FocusTotalDiscountWithTax = false;
			FocusTotalDiscountWithTax = true;
		}

		private void OnDiscountSuffixStep(object parameter)
		{
			// The parameter must be "field,direction" with field 0–3 and direction ±1, e.g. "2,-1"
			// steps the discount with tax down; anything else is ignored.
			if (parameter is not string s) return;
			var parts = s.Split(',');
			if (parts.Length != 2 ||
				!int.TryParse(parts[0], out var field) ||
				!int.TryParse(parts[1], out var direction) ||
				(direction != -1 && direction != 1) ) return;
			var vm = InvoiceDtx;
			if (field < 0 || field > 3)
				return;
			// Clears every editing flag so the model writes below resync the texts through
			// InvoiceDtx_PropertyChanged.
			for (int i = 0; i < 4; i++)
				_isEditingText[i] = false;
			double cur = field switch
			{
				0 => vm.FinalBillingAmount,
				1 => vm.DiscountWithoutTax,
				2 => vm.DiscountWithTax,
				3 => vm.DiscountPercentage,
				_ => 0
			};
			int moneyDec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
			double a;
			switch (field)
			{
				case 0:
					
					// Bounds: the final amount and the discount with tax use 0 to
					// InvoiceLinesGrossWithTax, the discount without tax uses 0 to
					// InvoiceLinesTaxableSum, and the percentage uses 0 to 100.
					a = StepCurrencyMinorUnits(cur, direction, moneyDec, 0, vm.InvoiceLinesGrossWithTax, out var n0);
					if (n0) return;
					vm.FinalBillingAmount = a;
					break;
				case 1:
					
					a = StepCurrencyMinorUnits(cur, direction, moneyDec, 0, vm.InvoiceLinesTaxableSum, out var n1);
					if (n1) return;
					vm.DiscountWithoutTax = a;
					break;
				case 2:
					
					a = StepCurrencyMinorUnits(cur, direction, moneyDec, 0, vm.InvoiceLinesGrossWithTax, out var n2);
					if (n2) return;
					vm.DiscountWithTax = a;
					break;
				case 3:
					
					a = StepCurrencyMinorUnits(cur, direction, moneyDec, 0, 100, out var n3);
					if (n3) return;
					vm.DiscountPercentage = a;
					break;
				default:
					return;
			}

			// Ending the edit applies the access-limit clamps and reformats this field. The full
			// resync then refreshes the other three fields, which the model may have recomputed.
			SetDiscountTextEditing(field, false);
			ForceSyncAllDiscountTextsFromModel();
		}

		#region 折扣字段文本绑定（与 DataGrid 列一致）
		// 双向绑定 Text 到 InvoiceDtx，与 DataGrid 同步；编辑小数点由绑定处理
		private string _finalBillingAmountText = "";
		public string FinalBillingAmountText
		{
			get => _finalBillingAmountText;
			// Each text property passes its field index to the shared helper, which decides
			// whether the text is stored and pushed to the model.
			set => SetAndMaybeUpdateFromText(0, ref _finalBillingAmountText, nameof(FinalBillingAmountText), value, UpdateDoubleFromText);
		}

		private string _discountWithoutTaxText = "";
		public string DiscountWithoutTaxText
		{
			get => _discountWithoutTaxText;
			set => SetAndMaybeUpdateFromText(1, ref _discountWithoutTaxText, nameof(DiscountWithoutTaxText), value, UpdateDoubleFromText);
		}

		private string _discountWithTaxText = "";
		public string DiscountWithTaxText
		{
			get => _discountWithTaxText;
			set => SetAndMaybeUpdateFromText(2, ref _discountWithTaxText, nameof(DiscountWithTaxText), value, UpdateDoubleFromText);
		}

		private string _discountPercentageText = "";
		public string DiscountPercentageText
		{
			get => _discountPercentageText;
			set => SetAndMaybeUpdateFromText(3, ref _discountPercentageText, nameof(DiscountPercentageText), value, UpdateDoubleFromText);
		}

		/// <summary>
		/// field: 0=FinalBillingAmount, 1=DiscountWithoutTax, 2=DiscountWithTax, 3=DiscountPercentage
		/// </summary>
		private readonly bool[] _isEditingText = new bool[4];

		/// <summary>
		/// Handles three modes. While the user edits, any text is stored and pushed to the model.
		/// During a model sync (depth &gt; 0), text is stored but not pushed. Otherwise only text
		/// equal to the model's formatted value is stored, e.g. with model 12.5 and 2 decimals,
		/// "12.50" is accepted and "12.5" is dropped.
		/// </summary>
		private void SetAndMaybeUpdateFromText(int field, ref string backing, string propertyName, string value, Action<int, string> updateDouble)
		{
			var v = value ?? string.Empty;
			// Unchanged text returns early, which breaks binding echo loops.
			if (backing == v) return;
			if (!_isEditingText[field] && _syncTextFromModelDepth == 0)
			{
				// 未编辑时仅接受与模型按 CurrencyDecimal 格式化结果一致的文本
				var expected = FormatDoubleForText(GetDoubleForField(field), PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
				if (v != expected) return;
			}
			backing = v;
			OnPropertyChanged(propertyName);
			if (_syncTextFromModelDepth > 0) return;
			if (!_isEditingText[field]) return;
			updateDouble(field, v);
		}

		/// <summary>
		/// Indices outside 0–3 read as 0.
		/// </summary>
		private double GetDoubleForField(int field) => field switch
		{
			0 => InvoiceDtx.FinalBillingAmount,
			1 => InvoiceDtx.DiscountWithoutTax,
			2 => InvoiceDtx.DiscountWithTax,
			3 => InvoiceDtx.DiscountPercentage,
			_ => 0
		};

		/// <summary>Called by view when focus enters/leaves text box.</summary>
		public void SetDiscountTextEditing(int field, bool isEditing)
		{
			// Leaving a field runs the access-limit clamps when salesDiscount is set, then
			// reformats that field's text. A partial entry such as "12.", which was never pushed
			// to the model, is replaced by the model's value.
			if (field is < 0 or > 3) return;
			_isEditingText[field] = isEditing;
			if (!isEditing)
			{
				if (PelbevanPref._accessLimit.sales.salesDiscount)
				{
					double fixedLine = InvoiceDtx.FixedCreditWithTax;
					// Sums are taken over lines with positive qty. Example: one line with ntotal
					// 200, EffectiveDiscountLimit 10 and Tax 7 gives maxLines 20 and
					// maxDiscWithTax 21.4.
					double maxLines = InvoiceDtx.Data.Where(i => i.qty > 0).Sum(i => i.ntotal * i.EffectiveDiscountLimit / 100);
					double maxDiscWithTax = InvoiceDtx.Data.Where(i => i.qty > 0).Sum(i => i.ntotal * i.EffectiveDiscountLimit / 100 * (1 + (i.Tax / 100)));
					switch (field)
					{
						case 0:
							// Sets a floor for the final amount: FixedCreditWithTax plus
							// PositiveLinesGrossWithTax minus maxDiscWithTax.
							var minNoTax = fixedLine + InvoiceDtx.PositiveLinesGrossWithTax - maxDiscWithTax;
							if (InvoiceDtx.FinalBillingAmount < minNoTax)
								InvoiceDtx.FinalBillingAmount = minNoTax;
							break;
						case 1:
							if (InvoiceDtx.DiscountWithoutTax > maxLines)
								InvoiceDtx.DiscountWithoutTax = maxLines;
							break;
						case 2:
							if (InvoiceDtx.DiscountWithTax > maxDiscWithTax)
								InvoiceDtx.DiscountWithTax = maxDiscWithTax;
							break;
						case 3:
							// The percentage field caps DiscountWithoutTax rather than the
							// percentage itself.
							if (InvoiceDtx.DiscountWithoutTax > maxLines)
								InvoiceDtx.DiscountWithoutTax = maxLines;
							break;
					}
				}

				SyncTextFromDouble(field);
			}
		}

		private void EnsureInitialText()
		{
			_finalBillingAmountText = FormatDoubleForText(InvoiceDtx.FinalBillingAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
			_discountWithoutTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithoutTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
			_discountWithTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
			_discountPercentageText = FormatDoubleForText(InvoiceDtx.DiscountPercentage, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
			OnPropertyChanged(nameof(FinalBillingAmountText));
			OnPropertyChanged(nameof(DiscountWithoutTaxText));
			OnPropertyChanged(nameof(DiscountWithTaxText));
			OnPropertyChanged(nameof(DiscountPercentageText));
		}

		/// <summary>
		/// 当数值从外部更新时，将文本框同步为 double（未编辑时）。
		/// </summary>
		private void InvoiceDtx_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			// A null name, which signals that all properties changed, triggers no resync.
			if (e.PropertyName == null) return;
			switch (e.PropertyName)
			{
				case nameof(InvoiceMainDatas.FinalBillingAmount):
					// While a field is being edited, the model's echo of the user's own write does
					// not replace the text being typed.
					if (!_isEditingText[0]) SyncTextFromDouble(0);
					break;
				case nameof(InvoiceMainDatas.DiscountWithoutTax):
					if (!_isEditingText[1]) SyncTextFromDouble(1);
					break;
				case nameof(InvoiceMainDatas.DiscountWithTax):
					if (!_isEditingText[2]) SyncTextFromDouble(2);
					break;
				case nameof(InvoiceMainDatas.DiscountPercentage):
					if (!_isEditingText[3]) SyncTextFromDouble(3);
					break;
			}
		}

		private void SyncTextFromDouble(int field)
		{
			// The counter tells SetAndMaybeUpdateFromText that text set during this notification
			// must not be parsed back into the model.
			_syncTextFromModelDepth++;
			try
			{
				switch (field)
				{
					case 0:
						_finalBillingAmountText = FormatDoubleForText(InvoiceDtx.FinalBillingAmount, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
						OnPropertyChanged(nameof(FinalBillingAmountText));
						break;
					case 1:
						_discountWithoutTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithoutTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
						OnPropertyChanged(nameof(DiscountWithoutTaxText));
						break;
					case 2:
						_discountWithTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithTax, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
						OnPropertyChanged(nameof(DiscountWithTaxText));
						break;
					case 3:
						_discountPercentageText = FormatDoubleForText(InvoiceDtx.DiscountPercentage, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
						OnPropertyChanged(nameof(DiscountPercentageText));
						break;
				}
			}
			finally
			{
				// The guard keeps the counter from going negative.
				if (_syncTextFromModelDepth > 0) _syncTextFromModelDepth--;
			}
		}

		/// <summary>
		/// 在模型已被后台写入后强制刷新四个 Text，否则 SetAndMaybeUpdateFromText 会因 !_isEditingText 而跳过。
		/// </summary>
		private void ForceSyncAllDiscountTextsFromModel()
		{
			_syncTextFromModelDepth++;
			try
			{
				var d = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
				_finalBillingAmountText = FormatDoubleForText(InvoiceDtx.FinalBillingAmount, d);
				_discountWithoutTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithoutTax, d);
				_discountWithTaxText = FormatDoubleForText(InvoiceDtx.DiscountWithTax, d);
				// All four texts use CurrencyDecimal, including the percentage.
				_discountPercentageText = FormatDoubleForText(InvoiceDtx.DiscountPercentage, PelbevanPref._runtime._CurrencyList.CurrencyDecimal);
				OnPropertyChanged(nameof(FinalBillingAmountText));
				OnPropertyChanged(nameof(DiscountWithoutTaxText));
				OnPropertyChanged(nameof(DiscountWithTaxText));
				OnPropertyChanged(nameof(DiscountPercentageText));
			}
			finally
			{
				if (_syncTextFromModelDepth > 0) _syncTextFromModelDepth--;
			}
		}

		/// <summary>
		/// 将文本框中的字符串解析为 double，并 clamp 去写回模型。
		/// </summary>
		private void UpdateDoubleFromText(int field, string text)
		{
			// Empty or whitespace text writes 0.
			if (string.IsNullOrWhiteSpace(text))
			{
				SetDoubleForField(field, 0);
				return;
			}
			// 用户正在输入小数点时的暂不转换，避免解析失败后写 0 覆盖正在输入的内容
			if (text == "." || text.EndsWith("."))
				return;
			// Unparseable text such as "1.2.3" leaves the model unchanged.
			if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var val))
				return;
			// Field 0 is clamped between FixedCreditWithTax and FixedCreditWithTax plus
			// PositiveLinesGrossWithTax. Field 1 is clamped between 0 and PositiveLinesTaxableSum,
			// and field 2 between 0 and PositiveLinesGrossWithTax. Example: a credit of 5, a gross
			// of 100 and a typed 120 in field 0 give 105.
			double fixedLine = InvoiceDtx.PositiveLinesGrossWithTax;
			double maxLines = InvoiceDtx.PositiveLinesTaxableSum;
			double maxDiscWithTax = InvoiceDtx.FixedCreditWithTax;
			val = field switch
			{
				0 => Math.Clamp(val, maxDiscWithTax, maxDiscWithTax + fixedLine),
				1 => Math.Clamp(val, 0, maxLines),
				2 => Math.Clamp(val, 0, fixedLine),
				3 => Math.Clamp(val, 0, 100),
				_ => val
			};
			SetDoubleForField(field, val);
		}

		private void SetDoubleForField(int field, double value)
		{
			// Indices outside 0–3 write nothing.
			switch (field)
			{
				case 0: InvoiceDtx.FinalBillingAmount = value; break;
				case 1: InvoiceDtx.DiscountWithoutTax = value; break;
				case 2: InvoiceDtx.DiscountWithTax = value; break;
				case 3: InvoiceDtx.DiscountPercentage = value; break;
			}
		}
		#endregion
}

}
