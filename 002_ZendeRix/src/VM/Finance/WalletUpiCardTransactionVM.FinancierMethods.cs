/*
 * Holds the bindable filter and settlement fields for card, UPI and financier payments, and builds
 * the payment-method choices from a stored preference. EnsureFinancierMethodsLoadedAsync reads a
 * JSON list from the `pelbevan_pref` row whose mode is FinancierName. It collects the distinct,
 * non-blank names into _financierMethods and rebuilds PaymentMethodList as All, Card and UPI
 * followed by those names. The current selection is kept only if it is still in the list. A
 * semaphore and a loaded flag, checked before and after taking the lock, make the load run once
 * for concurrent callers unless forceReload is passed. The search and settle code reads the shared
 * _financierMethods list when it builds its SQL method filters.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZendeRix.Constants;
using MySqlConnector;
using ZendeRix.Models;
using ZendeRix.Models.Sealed;

namespace ZendeRix.VM.Finance;

public partial class WalletUpiCardTransactionVM : ObservableObject
{
    [ObservableProperty] private ObservableCollection<AllAccounts> _accountlist = [];
    [ObservableProperty] private ObservableCollection<AllAccounts> _walletBankList = [];
    /// <summary>
    /// Distinct, non-blank financier names in the order they were read. It is refilled by
    /// EnsureFinancierMethodsLoadedAsync and appended to the fixed methods for PaymentMethodList
    /// and for the All filters.
    /// </summary>
    private readonly List<string> _financierMethods = new();
    /// <summary>
    /// Single-permit lock, so only one caller at a time clears and refills _financierMethods and
    /// PaymentMethodList.
    /// </summary>
    private readonly SemaphoreSlim _financierLoadLock = new(1, 1);
    /// <summary>
    /// Set only at the end of a load that finishes. If the load throws, the flag stays false and
    /// the next call tries again.
    /// </summary>
    private bool _financierMethodsLoaded;

    #region Property :
    [ObservableProperty] private DateTime _fromDate = ZendeRixHelper.GetReportStartDate(DateTime.Now);
    [ObservableProperty] private DateTime _toDate = DateTime.Now;
    [ObservableProperty] private DateTime _walletDate = DateTime.Now;
    [ObservableProperty] private string _paymentMethods = "All";
    [ObservableProperty] private string _walletRemarks = string.Empty;
    [ObservableProperty] private string _status = "All";

    public ObservableCollection<string> PaymentMethodList { get; } = new ObservableCollection<string> { "All", "Card", "UPI" };
    public ObservableCollection<string> StatusList { get; } = new ObservableCollection<string> { "All", "Pending", "Confirm" };

    #endregion

    #region Command :

    [ObservableProperty] private string _costCenter = string.Empty;
    [ObservableProperty] private bool _costVis = false;
    [ObservableProperty] private string _txtWalletDate = string.Empty;
    [ObservableProperty] private string _walletSelectedTotal = "";
    [ObservableProperty] private string _walletBalance = string.Empty;
    [ObservableProperty] private string _walletCommisionAcc = string.Empty;
    [ObservableProperty] private string _walletBank = string.Empty;

    public WalletUpiCardTransactionVM()
    {
        // The ?. skips the load when no cost centre list object exists. CostCentreList later reads
        // that object's Data.
        PelbevanPref._CostCentreList?.LoadCostCentre(false);
    }

    /// <summary>
    /// Holds the id of the chosen commission account, not a name. SubmitClick looks the id up in
    /// Accountlist to find the journal particular.
    /// </summary>
    public string WalletCommisionAccs
    {
        get { return _walletCommisionAcc1; }
        set { _walletCommisionAcc1 = value; OnPropertyChanged(); }
    }

    private string _walletCommisionAcc1 = null!;

    /// <summary>
    /// The bank account the settlement is credited to. SubmitClick refuses to post while it is null
    /// and uses its id as AccountCr.
    /// </summary>
    public AllAccounts? WalletBank1
    {
        get
        {
            return _walletBank1;
        }
        set
        {
            _walletBank1 = value;
            OnPropertyChanged();
        }
    }

    private AllAccounts? _walletBank1 = null!;

    private async Task EnsureFinancierMethodsLoadedAsync(bool forceReload = false)
    {
        // Fast path without the lock once the names are loaded.
        if (_financierMethodsLoaded && !forceReload)
        {
            return;
        }

        await _financierLoadLock.WaitAsync();
        try
        {
            // Checked again after the wait, because another caller may have finished the load
            // while this one was blocked.
            if (_financierMethodsLoaded && !forceReload)
            {
                return;
            }

            // The selection is captured before the list is rebuilt so it can be restored
            // afterwards. A blank value or one not in the list becomes All.
            var selected = ResolvePaymentMethods();
            // Cleared first, so a forced reload drops names that are no longer stored.
            _financierMethods.Clear();

            string FinancierList = await PelbeVanDb.MySQLStringAsync("SELECT `moredetails` FROM `pelbevan_pref` WHERE `mode` = 'FinancierName'");
            // If the stored text is not valid JSON, no names are added and only All, Card and UPI
            // remain.
            if (ZendeRixHelper.IsValidJson(FinancierList))
            {
                var myDeserializedObjList = JsonConvert.DeserializeObject<ObservableCollection<financierModel>>(FinancierList);
                if (myDeserializedObjList != null)
                {
                    foreach (financierModel fin in myDeserializedObjList)
                    {
                        // Blank names are skipped, and duplicates are removed with ordinary
                        // case-sensitive string equality. For example, "X", "X" and "" give a
                        // single entry "X".
                        if (!string.IsNullOrWhiteSpace(fin.FinancierName) && !_financierMethods.Contains(fin.FinancierName))
                        {
                            _financierMethods.Add(fin.FinancierName);
                        }
                    }
                }
            }

            // Clear and re-add is used because PaymentMethodList is get-only and bound, so the
            // same collection instance has to be updated.
            RebuildPaymentMethodList();
            // A previous choice that has vanished from the new list falls back to All. For
            // example, a financier name that was removed is replaced by All.
            PaymentMethods = PaymentMethodList.Contains(selected) ? selected : "All";
            _financierMethodsLoaded = true;
        }
        finally
        {
            // Released in finally so that a failed query or parse does not block later callers for
            // good.
            _financierLoadLock.Release();
        }
    }

    private void RebuildPaymentMethodList()
    {
        PaymentMethodList.Clear();
        PaymentMethodList.Add("All");
        PaymentMethodList.Add("Card");
        PaymentMethodList.Add("UPI");
        foreach (var method in _financierMethods)
        {
            PaymentMethodList.Add(method);
        }
        OnPropertyChanged(nameof(PaymentMethodList));
    }

    private string ResolvePaymentMethods()
    {
        // A blank value, or one missing from the current list, resolves to All. Otherwise the
        // value is returned as it is.
        if (string.IsNullOrWhiteSpace(PaymentMethods) || !PaymentMethodList.Contains(PaymentMethods))
        {
            return "All";
        }

        return PaymentMethods;
    }

    #endregion
}
