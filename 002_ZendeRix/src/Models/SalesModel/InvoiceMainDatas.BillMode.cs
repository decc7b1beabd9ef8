using ZendeRix.Constants;

namespace ZendeRix.Models.SalesModel;

/// <summary>The four trading-bill chips (Bill1 to Bill4) and the mode change behind them.</summary>
public partial class InvoiceMainDatas
{
    public bool chkBill1 { get => _chkBill1; set => SetTradingChip(ref _chkBill1, value, BillMode.Bill1); }
    public bool chkBill2 { get => _chkBill2; set => SetTradingChip(ref _chkBill2, value, BillMode.Bill2); }
    public bool chkBill3 { get => _chkBill3; set => SetTradingChip(ref _chkBill3, value, BillMode.Bill3); }

    /// <summary>
    /// Checking a chip switches the bill to its stream (as chkBill4 does); at least one chip
    /// always stays checked, so clearing the last one falls back to chkBill1.
    /// </summary>
    private void SetTradingChip(ref bool field, bool value, BillMode stream)
    {
        if (field == value)
        {
            if (value && BillMode != stream)
            {
                if (editing && _editingPostedBillMode.HasValue && !IsTradingBillStreamMode(_editingPostedBillMode.Value))
                    return;
                BillMode = stream;
            }
            return;
        }
        field = value;
        if (value) BillMode = stream;
        if (!_chkBill1 && !_chkBill2 && !_chkBill3 && !_chkBill4)
            chkBill1 = true;
    }

    /// <summary>After the bill's mode changed: the mode and the trading chips are shown anew.</summary>
    private void OnBillModeChange()
    {
        OnPropertyChanged(nameof(BillMode));
        EnsureTradingBillRowChipsMatchBillMode();
    }

    /// <summary>
    /// The chips show the bill's trading stream: a PayLater bill its stored stream, a Bill1-4
    /// bill its own mode (one chip checked, with the stream's backdrop); other modes leave them.
    /// </summary>
    private void EnsureTradingBillRowChipsMatchBillMode()
    {
        if (BillMode == BillMode.PayLater)
        {
            ApplyPayLaterTradingStreamUi();
            return;
        }
        if (!IsTradingBillStreamMode(BillMode)) return;
        _chkBill1 = BillMode == BillMode.Bill1;
        _chkBill2 = BillMode == BillMode.Bill2;
        _chkBill3 = BillMode == BillMode.Bill3;
        _chkBill4 = BillMode == BillMode.Bill4;
        UI.gridMainBackground = BillMode switch
        {
            BillMode.Bill2 => "Green",
            BillMode.Bill3 => "DodgerBlue",
            BillMode.Bill4 => "Purple",
            _ => "Transparent",
        };
        OnPropertyChanged(nameof(chkBill1));
        OnPropertyChanged(nameof(chkBill2));
        OnPropertyChanged(nameof(chkBill3));
        OnPropertyChanged(nameof(chkBill4));
    }
}
