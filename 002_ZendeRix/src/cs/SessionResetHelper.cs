/*
 * Resets process-wide static caches so that data loaded for one login or one database does not
 * carry over after a switch. Both public methods first reset the branch fields of
 * PelbeVanNonRefHelper._loginData on the calling thread. They then run a local Run routine through
 * MenuList.UiThreadInvoke when that delegate is set, or directly otherwise. Most steps go through
 * TryClear, which swallows exceptions so later steps still run, and
 * ClearAllObservableCollectionsOf empties collection-typed properties by reflection.
 * ResetForDbSwitch covers a wider set that includes the same three view-model replacements
 * ResetForUserSwitch makes.
 */
using System;
using System.Collections.ObjectModel;
using System.Reflection;
using ZendeRix.Models;
using ZendeRix.VM;

namespace ZendeRix.cs;

// Wipes every cached static that is loaded from a database or scoped to a
// login session.
//
// Each individual field is wiped in its own try/catch so a missing or
// uninitialised static here cannot abort the rest.
public static class SessionResetHelper
{
    /// <summary>
    /// Resets only login-scoped state: access limits, menu restrictions, the user-powers timestamp
    /// and the three shared view models; database-loaded lists are left alone.
    /// </summary>
    public static void ResetForUserSwitch()
    {
        // The steps from here down to the user-powers block are not wrapped in TryClear, so an
        // exception there leaves Run before any of the view models are replaced.
        void Run()
        {
            // ---------- Login-scoped / user-switch resets ----------
            PelbevanPref._accessLimit = new UserPowers();
            // The null-conditional skips the refresh when no runtime exists yet; it runs after
            // _accessLimit already holds the new UserPowers.
            PelbevanPref._runtime?.RefreshAccessLimit();
            if (PelbevanPref._runtime?.Menu != null)
            {
                // The restriction list is emptied before ReloadData, so the reload runs with no
                // restrictions carried over from the previous user.
                PelbevanPref._runtime.Menu.menuAccessLimitedTo.Clear();
                PelbevanPref._runtime.Menu.ReloadData();
            }
            if (PelbevanPref._userPowersMainList != null)
            {
                // The list object is kept; only its timestamp and loading flag are reset.
                PelbevanPref._userPowersMainList.LastUpdatedTime = null;
                PelbevanPref._userPowersMainList.isPowerLoading = false;
            }
            TryClear(() =>
            {
                // Fresh instances replace the shared view models rather than clearing them, so any
                // caller still holding an old instance keeps the old data.
                ItemListVmStatic.VM = new ItemsVM();
            });
            TryClear(() =>
            {
                InvoiceStatic.Unclosed = new InvoiceMainVM();
            });
            TryClear(() =>
            {
                EInvoiceVMStatic._EInvoiceVM = new EInvoiceVM();
            });
        }

        // Assigned before Run is dispatched and outside any try, so these fields change on the
        // caller's thread even when Run is handed to the delegate.
        PelbeVanNonRefHelper._loginData.branchId = 1;
        PelbeVanNonRefHelper._loginData.branchName = "";
        PelbeVanNonRefHelper._loginData.canSwitchBranch = false;

        if (MenuList.UiThreadInvoke != null)
            MenuList.UiThreadInvoke.Invoke(Run);
        else
            Run();
    }

    /// <summary>
    /// Covers every cache tied to the active database: it disposes or clears model lists, nulls
    /// cached PelbevanPref fields and rebuilds the shared view models.
    /// </summary>
    public static void ResetForDbSwitch()
    {
        void Run()
        {
            // ---------- ItemsModel ----------
            try
            {
                // Both calls share one try, so if Dispose throws, InvalidateActiveCache is skipped
                // for this object.
                ItemsModel._itemList?.Dispose();
                ItemsModel._itemList?.InvalidateActiveCache();
            }
            catch
            {
            }

            TryClear(() => PelbeVanItemHelper.ResetIncrementalLoadWatermarks());

            TryClear(() => ZendeRix.VM.Dashboard.UCDashCardSmallVM.ClearCache());
            TryClear(() =>
            {
                if (ItemsModel._locationList != null)
                    ItemsModel._locationList.LastUpdatedTime = null;
            });
            // Each public ObservableCollection property on the target is cleared; the target
            // object itself stays in place.
            TryClear(() => ClearAllObservableCollectionsOf(ItemsModel._stockAvailable));
            TryClear(() => ItemsModel._locationList?.locations?.Clear());
            TryClear(() => ClearAllObservableCollectionsOf(ItemsModel._qtyInList));
            TryClear(() => ClearAllObservableCollectionsOf(ItemsModel._priceGroupList));
            TryClear(() => ItemsModel._itemVarient?.Dispose());
            TryClear(() => ItemsModel._itemCategory?.Dispose());

            // ---------- CrmStatic / LeadsModel / CustomerModel ----------
            TryClear(() =>
            {
                if (CrmStatic._customerList != null)
                {
                    CrmStatic._customerList.AllCustomers?.Clear();
                    CrmStatic._customerList.LastUpdatedTime = null;
                }
            });
            TryClear(() => ClearAllObservableCollectionsOf(CrmStatic._leadList));

            // ---------- SupplierModel ----------
            TryClear(() =>
            {
                if (SupplierModel._SupplierList != null)
                {
                    // The timestamp is cleared first, so it is reset even if a later Clear in this
                    // block throws.
                    SupplierModel._SupplierList.LastUpdatedTime = null;
                    SupplierModel._SupplierList.Supplier?.Clear();
                    SupplierModel._SupplierList.All?.Clear();
                }
            });
            TryClear(() => InvetoryModel._supplierModel?.Dispose());

            // ---------- AccountsModel / AccountModel ----------
            TryClear(() =>
            {
                if (AccountsModel._allAccList != null) AccountsModel._allAccList._usersList?.Clear();
                if (AccountsModel._financeAccounts != null)
                {
                    AccountsModel._financeAccounts.LastUpdatedTime = null;
                    AccountsModel._financeAccounts._accounts?.Clear();
                }
            });
            // Repeats the supplier clears in separate TryClear calls, so All is still emptied when
            // the combined block above stopped at Supplier.
            TryClear(() => SupplierModel._SupplierList?.Supplier?.Clear());
            TryClear(() => SupplierModel._SupplierList?.All?.Clear());

            // ---------- AgentModel / ReferrerModel ----------
            TryClear(() => AgentModel._referrerList?.Dispose());

            // ---------- BarcodeModel ----------
            TryClear(() => BarcodeModel._barcodeList?.Dispose());

            // ---------- HrmStatic ----------
            TryClear(() =>
            {
                if (HrmStatic._staffLoginList != null) ClearAllObservableCollectionsOf(HrmStatic._staffLoginList);
            });

            // ---------- PrintDesignModel ----------
            TryClear(() => PrintDesignModel._PrintList?.Dispose());
            TryClear(() => PrintDesignModel._PrintDataTablelList?.Dispose());

            // ---------- SettingsModel rows from the active database ----------
            TryClear(() => SettingsModel._PelbevanSet?.Dispose());

            // ---------- Static state on PelbevanPref ----------
            PelbevanPref._accessLimit = new UserPowers();
            // Each null assignment has its own TryClear, matching the other steps, so one failing
            // assignment cannot skip the rest.
            TryClear(() => PelbevanPref._govRules = null);
            TryClear(() => PelbevanPref._orgRules = null);
            TryClear(() => PelbevanPref._FloorList = null);
            TryClear(() => PelbevanPref._bookingMain = null);
            TryClear(() => PelbevanPref._leadStatusList = null);
            TryClear(() => PelbevanPref._workflowStatus = null);
            TryClear(() => PelbevanPref._CostCentreList = null);
            TryClear(() => PelbevanPref._itemsVariants = null);
            TryClear(() => PelbevanPref._staffAttendenceList = null);
            TryClear(() => PelbevanPref._ShopDetailsList = null);
            TryClear(() => PelbevanPref._RoutesList = null);
            TryClear(() => PelbevanPref._hrmModel = null);
            TryClear(() => PelbevanPref._userPowersMainList = null);
            TryClear(() => PelbevanPref._attributeList = null);

            TryClear(() => PelbevanPref._pelbevanServerComm = null);

            // ---------- databaseModel: per-process metadata cache ----------
            TryClear(() => databaseModel._logs?.Clear());
            // All four metadata collections are cleared in place and not replaced.
            TryClear(() => databaseModel._localCollection?.Clear());
            TryClear(() => databaseModel._serverCollection?.Clear());
            TryClear(() => databaseModel._diff?.Clear());

            // ---------- PelbeVanPrintHelper ----------
            TryClear(() => PelbeVanPrintHelper._printData?.Clear());

            // ---------- SendQueueService: per-process Send Queue jobs ----------
            TryClear(() => SendQueueService.Jobs?.Clear());

            // ---------- VM-layer static collections shared across pages ----------
            TryClear(() => InvoiceStatic._invoiceList?.Clear());
            TryClear(() => ZendeRix.VM.Sales.HoldInvoicesVM.invoiceList?.Clear());

            // ---------- DB-scoped UI / billing VMs ----------
            TryClear(() => ItemListVmStatic.VM = new ItemsVM());
            // Same replacements as in ResetForUserSwitch, so a database switch also rebuilds these
            // view models.
            TryClear(() => InvoiceStatic.Unclosed = new InvoiceMainVM());
            TryClear(() => EInvoiceVMStatic._EInvoiceVM = new EInvoiceVM());
        }

        // ---------- Per-DB branch (company) selection ----------
        PelbeVanNonRefHelper._loginData.branchId = 1;
        // The branch is forced back to id 1 with no name and switching disabled, the same defaults
        // used for a user switch.
        PelbeVanNonRefHelper._loginData.branchName = "";
        PelbeVanNonRefHelper._loginData.canSwitchBranch = false;

        // With no UiThreadInvoke delegate set, Run executes synchronously on the caller's thread.
        if (MenuList.UiThreadInvoke != null)
            MenuList.UiThreadInvoke.Invoke(Run);
        else
            Run();
    }

    /// <summary>
    /// Swallows every exception without logging, so a failed step leaves no trace.
    /// </summary>
    private static void TryClear(Action a)
    {
        try { a(); } catch { /* one bad clear shouldn't abort the run */ }
    }

    /// <summary>
    /// Reflects over the target's public properties and calls Clear on each one whose declared type
    /// is a closed ObservableCollection&lt;T&gt;. For example, a property declared as
    /// ObservableCollection&lt;string&gt; is cleared, while one declared as List&lt;string&gt; or
    /// as a subclass of ObservableCollection is skipped.
    /// </summary>
    private static void ClearAllObservableCollectionsOf(object? target)
    {
        if (target == null) return;
        foreach (var p in target.GetType().GetProperties())
        {
            // Write-only properties are skipped because GetValue would fail on them.
            if (!p.CanRead) continue;
            var pt = p.PropertyType;
            if (pt == null || !pt.IsGenericType || pt.GetGenericTypeDefinition() != typeof(ObservableCollection<>))
                continue;
            try
            {
                // Reading an indexed property without arguments throws; the catch skips it and the
                // loop moves on.
                var coll = p.GetValue(target);
                if (coll == null) continue;
                // Clear is looked up on the property's own closed type; nameof only supplies the
                // method name.
                pt.GetMethod(nameof(ObservableCollection<int>.Clear))?.Invoke(coll, null);
            }
            catch
            {
            }
        }
    }
}
