/*
 * Keeps an agent commission amount and its percentage of the invoice total in step, and fills the
 * salesman picker. The bound InvoiceMainDatas supplies the total (invPay.ConvTotal) and the stored
 * amount (Shipmentx.AgentCom). The control subscribes to invPay's PropertyChanged and
 * re-subscribes when the DataContext changes, on load and on unload, so a new total refreshes the
 * percent. Text edits flow one way at a time: amount edits rewrite the percent box, and percent
 * edits rewrite the stored amount. Two flags stop each programmatic write from setting off the
 * opposite handler.
 */
#nullable restore
using Microsoft.AspNetCore.SignalR.Client;
using PelbeVan.cs;
using PelbeVan.UI.Sales;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;
using ZendeRix.Models.SalesModel;
using System.ComponentModel;
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;

namespace PelbeVan.UI.Sales;

public partial class UC_Miscellaneous : UserControl
{
    // Guards to prevent recursion while syncing the two inputs
    private bool _suppressPercentFromAmount;
    private bool _suppressAmountFromPercent;
    /// <summary>
    /// Holds the current DataContext when it is an InvoiceMainDatas, otherwise null; it is set only
    /// in the DataContextChanged handler.
    /// </summary>
    private InvoiceMainDatas? _vm;

    // Keep a reference so we can unhook cleanly
    private INotifyPropertyChanged? _invPay;

    public UC_Miscellaneous()
    {
        InitializeComponent();
        // Shows the logged-in user id in the billing field when the control is built.
        billeid.Text = PelbevanPref._runtime.LoginData.userId;


        // Ensure we (un)hook when DataContext or visual lifecycle changes
        Loaded += UC_Miscellaneous_Loaded;
        DataContextChanged += UC_Miscellaneous_DataContextChanged;
        Unloaded += UC_Miscellaneous_Unloaded;
    }
    private void UC_Miscellaneous_Loaded(object sender, RoutedEventArgs e)
    {
        // Re-attach after an unload; removing first keeps a single subscription.
        if (_invPay != null)
        {
            _invPay.PropertyChanged -= InvPay_PropertyChanged;
            _invPay.PropertyChanged += InvPay_PropertyChanged;
            UpdateAgentComPercentFromAmount();
        }

        // The returned task is not awaited, so Loaded finishes first and the salesman combo fills
        // once the staff list arrives. This runs on every Loaded, including re-loads.
        agentload();
    }

    private void UC_Miscellaneous_Unloaded(object? sender, RoutedEventArgs e)
    {
        // Unhook to avoid leaks/double subscriptions
        if (_invPay != null)
        {
            _invPay.PropertyChanged -= InvPay_PropertyChanged;
        }
    }

    /// <summary>
    /// The old invPay is unhooked before the reference is replaced, so total changes on an invoice
    /// no longer shown cannot update this control.
    /// </summary>
    private void UC_Miscellaneous_DataContextChanged(object? sender, System.Windows.DependencyPropertyChangedEventArgs e)
    {
        // Unhook old
        if (_invPay != null)
        {
            _invPay.PropertyChanged -= InvPay_PropertyChanged;
        }

        _vm = DataContext as InvoiceMainDatas;
        _invPay = _vm?.invPay;

        // Hook new
        if (_invPay != null)
        {
            _invPay.PropertyChanged += InvPay_PropertyChanged;
        }

        // Push initial values
        UpdateAgentComPercentFromAmount();
    }

    /// <summary>
    /// When ConvTotal changes, refresh the percentage.
    /// </summary>
    private void InvPay_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only a ConvTotal change triggers a recompute, matched by exact ordinal name; other
        // property names are ignored.
        if (string.Equals(e.PropertyName, nameof(InvPaymentModel.ConvTotal), StringComparison.Ordinal))
        {
            UpdateAgentComPercentFromAmount();
        }
    }

    // ---------- TextChanged handlers wired from XAML ----------

    /// <summary>
    /// Amount changed → update Percent.
    /// </summary>
    private void AgentCom_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Either flag means the text was written by the sync code itself, so reacting would start
        // a write-back loop.
        if (_suppressAmountFromPercent || _suppressPercentFromAmount)
        {
            return;
        }
        // Empty or unparseable text counts as 0, which yields a 0 percent.
        if (!TryParseDouble(AgentCom.Text, out double amount))
        {
            amount = 0;
        }

        // The parsed text is passed directly, rather than the stored Shipmentx.AgentCom.
        UpdateAgentComPercentFromAmount(amount);
    }

    /// <summary>
    /// Percent changed → update Amount.
    /// </summary>
    private void AgentComPercent_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_suppressAmountFromPercent || _suppressPercentFromAmount)
        {
            return;
        }
        UpdateAgentComAmountFromPercent();
    }

    // ---------- Core sync logic ----------

    /// <summary>
    /// Percent = Amount / ConvTotal × 100
    /// </summary>
    private void UpdateAgentComPercentFromAmount(double amountOverride)
    {
        // Both the payment model and the shipment must exist, because the total and the commission
        // live on different objects.
        if (_vm?.invPay == null || _vm.Shipmentx == null)
        {
            return;
        }

        double amountSource = _vm.invPay.ConvTotal;     // equals 0 when no total
        double amount = amountOverride;
        // A zero total gives 0 percent rather than dividing by zero. Example: amount 50 and total
        // 400 give 12.5, shown as "12.50" when the currency uses 2 decimals.
        double percent = amountSource != 0 ? (amount / amountSource) * 100.0 : 0.0;
        // The currency's decimal count drives both the rounding and the F-format, so the shown
        // text matches the rounded value.
        int dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
        percent = Math.Round(percent, dec);


        // decimals = currency display preference
        string text = percent.ToString($"F{dec}", CultureInfo.CurrentCulture);
        // Assigning AgentComPercent.Text raises AgentComPercent_TextChanged synchronously. While
        // this flag is set that handler returns, so the rounded percent is not turned back into an
        // amount.
        _suppressPercentFromAmount = true;
        try
        {
            // The assignment is skipped when the box already holds the same text.
            if (!string.Equals(AgentComPercent.Text, text, StringComparison.Ordinal))
            {
                AgentComPercent.Text = text;
            }
        }
        finally
        {
            _suppressPercentFromAmount = false;
        }
    }

    /// <summary>
    /// Updates the displayed percentage from the stored commission amount.
    /// </summary>
    private void UpdateAgentComPercentFromAmount()
    {
        if (_vm?.invPay == null || _vm.Shipmentx == null)
        {
            return;
        }

        // Uses the stored commission amount. This overload runs on load, on DataContext change and
        // on total changes.
        UpdateAgentComPercentFromAmount(amountOverride: _vm.Shipmentx.AgentCom);
    }

    /// <summary>
    /// Percent → Amount (33 % of 1,000 → 330).
    /// </summary>
    private void UpdateAgentComAmountFromPercent()
    {
        if (_vm?.invPay == null || _vm.Shipmentx == null)
        {
            return;
        }

        if (!TryParseDouble(AgentComPercent.Text, out double percent))
        {
            percent = 0;
        }

        // Example: total 1,000 and percent 33 give 330, then rounded to the currency's decimals.
        double amount = _vm.invPay.ConvTotal * percent / 100.0;
        int dec = PelbevanPref._runtime._CurrencyList.CurrencyDecimal;
        amount = Math.Round(amount, dec);
        // Any TextChanged raised while AgentCom is assigned sees this flag and returns, so the
        // percent box is not recomputed from the rounded amount.
        _suppressAmountFromPercent = true;
        try
        {
            _vm.Shipmentx.AgentCom = amount;
        }
        finally
        {
            _suppressAmountFromPercent = false;
        }
    }

    // ---------- Utilities ----------

    private static bool TryParseDouble(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // The current culture is tried first and the invariant culture only if that fails. Null or
        // whitespace returns false with value 0.
        string t = text.Trim();
        // Try current culture first, then invariant for robustness
        if (double.TryParse(t, NumberStyles.Any, CultureInfo.CurrentCulture, out value))
        {
            return true;
        }

        if (double.TryParse(t, NumberStyles.Any, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        return false;
    }
    private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // Hands the key event to the shared helper for tab moves.
        PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
    }

    public async Task agentload()
    {
        await PelbevanPref._hrmModel.LoadEmployeeList();
        // Polls every 50 ms until the HRM model reports that the staff load has finished.
        while (PelbevanPref._hrmModel.isStaffLoading)
        {
            await Task.Delay(50);
        }

        // Takes a list snapshot so the combo and the id checks below use the same items.
        var staffList = PelbevanPref._hrmModel.staffAgents.ToList();
        SalesManCombo.ItemsSource = staffList;
        SalesManCombo.Items.Refresh();

        // Without an invoice DataContext the combo gets its items but no selection.
        if (DataContext is not InvoiceMainDatas vm)
        {
            return;
        }

        await HrmStatic._staffLoginList.LoadStaffLoginDetails();

        var bookingAgentId = vm.Orderx?.BookingAgent ?? string.Empty;
        // Picks the selection in priority order: the order's saved booking agent, then the staff
        // id linked to the logged-in user, then vm.Agent. Each candidate is used only if its id
        // matches an id_staff_reg in the loaded list.
        if (!string.IsNullOrWhiteSpace(bookingAgentId) && staffList.Any(s => s.id_staff_reg == bookingAgentId))
        {
            SalesManCombo.SelectedValue = bookingAgentId;
            return;
        }

        var loginUserId = PelbevanPref._runtime.LoginData.userId;
        var loginStaffId = HrmStatic._staffLoginList.staffLogins
            .FirstOrDefault(x => x.Id == loginUserId)?.StaffId ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(loginStaffId) && staffList.Any(s => s.id_staff_reg == loginStaffId))
        {
            SalesManCombo.SelectedValue = loginStaffId;
            // Only this branch writes the choice back to the order, so a new order records the
            // logged-in staff member as its booking agent.
            vm.Orderx!.BookingAgent = loginStaffId;
            return;
        }

        var fallbackAgentId = vm.Agent ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(fallbackAgentId) && staffList.Any(s => s.id_staff_reg == fallbackAgentId))
        {
            SalesManCombo.SelectedValue = fallbackAgentId;
        }
    }
}
