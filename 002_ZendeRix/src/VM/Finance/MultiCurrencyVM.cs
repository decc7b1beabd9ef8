/*
 * Backs the multi-currency screen: exchange rates, counter currencies, foreign cash,
 * foreign-currency parties with their ledgers, and revaluation runs. Each command calls into
 * PelbeVanForex or FinanceTools and then reloads the collections that the change touches. Every
 * loader catches and reports its own errors, so one failing load does not stop the others. The
 * Rates collection is loaded once and then reused by the counter preview and by the worth shown
 * under a ledger. Revaluation is a two-step sequence: a preview fixes the date, and Post writes
 * that previewed date, not whatever the date box holds by then.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanForex;

namespace ZendeRix.VM.Finance;

/// <summary>
/// The multi-currency screen: exchange rates, foreign currencies taken at the counter, foreign
/// cash in hand, parties kept in a foreign currency with their ledgers, and revaluation.
/// </summary>
public partial class MultiCurrencyVM : ObservableObject
{
    /// <summary>
    /// Tab indexes in tab order. SelectedTab takes these values, and ViewLedgerAsync uses TabLedger
    /// to jump to the ledger after a party card is clicked.
    /// </summary>
    public const int TabRates = 0;
    public const int TabCounter = 1;
    public const int TabCash = 2;
    public const int TabParties = 3;
    public const int TabLedger = 4;
    public const int TabReval = 5;

    /// <summary>
    /// Used as the caption of every alert and confirmation, and passed to FinanceTools.Report so
    /// errors from this screen carry the same label.
    /// </summary>
    private const string Title = "Multi-Currency";

    /// <summary>What the currency pickers draw on.</summary>
    public IReadOnlyList<Currency> CurrencyChoices { get; }

    /// <summary>
    /// Set true around the slower work (feed fetches, cash exchange posting, ledger building and
    /// revaluation) and always reset in a finally block, so a failure does not leave the screen
    /// stuck busy.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>The code of the currency the books are kept in, "" until known.</summary>
    [ObservableProperty] private string _homeCurrency = "";

    /// <summary>
    /// The currency catalog is set before anything else, because the loaders look up names, symbols
    /// and preferred entries in it.
    /// </summary>
    public MultiCurrencyVM()
    {
        // Each picker and lookup on this screen reads this list, so it must exist before InitAsync
        // runs.
        CurrencyChoices = PelbeVanForex.CurrencyCatalog();
        // The last day of the month before.
        _revalOn = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddDays(-1);
        // Started without awaiting, so the constructor returns at once and the loaders fill the
        // collections as their results arrive.
        _ = InitAsync();
    }

    /// <summary>
    /// The home currency is fetched first because the rate cards, counter cards and cash cards all
    /// take it (or HomeOr) when they are built. If that fetch fails, HomeCurrency stays "" and the
    /// labels fall back to "Home".
    /// </summary>
    private async Task InitAsync()
    {
        try
        {
            // Assigning this raises OnHomeCurrencyChanged, which refreshes the two hint captions
            // that depend on it.
            HomeCurrency = await PelbeVanForex.HomeCurrencyAsync();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        // The loaders run one after another, and each has its own try/catch. A failure in, say,
        // the cash load is reported and the party, candidate and revaluation loads still run.
        await LoadRatesAsync();
        await LoadCounterAsync();
        await LoadCashAsync();
        await LoadPartiesAsync();
        await LoadCandidatesAsync();
        await LoadRevaluationsAsync();
    }

    /// <summary>
    /// The label shown wherever a home amount is captioned. It reads "Home" until the real code has
    /// loaded.
    /// </summary>
    private string HomeOr => HomeCurrency == "" ? "Home" : HomeCurrency;

    /// <summary>
    /// RateHint and CounterMarginHint are computed properties with no backing field, so the view
    /// only re-reads them when they are named here.
    /// </summary>
    partial void OnHomeCurrencyChanged(string value)
    {
        OnPropertyChanged(nameof(RateHint));
        OnPropertyChanged(nameof(CounterMarginHint));
    }

    // — RATES —

    /// <summary>All rates entered. Bound to the rates grid.</summary>
    public ObservableCollection<Rate> Rates { get; } = new();

    /// <summary>Only the rows of one currency, for when the grid is long. "" shows everything.</summary>
    [ObservableProperty] private string _rateFilter = "";

    /// <summary>The rate behind the edit boxes. Set when you pick a row in the rates grid.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedRate))]
    private Rate _selectedRate;

    /// <summary>
    /// RateCurrency is the code that the save and fetch commands read. Picking RateCurrencyItem
    /// fills it through OnRateCurrencyItemChanged, and picking a grid row fills both.
    /// </summary>
    [ObservableProperty] private string _rateCurrency = "";
    [ObservableProperty] private DateTime _rateDate = DateTime.Today;

    /// <summary>The home units that one unit of the foreign currency buys.</summary>
    [ObservableProperty] private double _rateValue;

    /// <summary>
    /// Setting this filters the history grid to one currency through OnSelectedRateCardChanged.
    /// Null shows every rate.
    /// </summary>
    [ObservableProperty] private RateCard _selectedRateCard;

    /// <summary>A caption over the rate history grid: "All rates" or "USD rate history".</summary>
    [ObservableProperty] private string _historyTitle = "All rates";

    /// <summary>
    /// CurrencyCount and LastRateDate are summary figures recomputed on every LoadRatesAsync.
    /// </summary>
    [ObservableProperty] private int _currencyCount;
    [ObservableProperty] private string _lastRateDate = "—";

    /// <summary>
    /// Filled by LoadPartiesAsync. HasParties is derived from it and notified with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasParties))]
    private int _partyCount;

    /// <summary>
    /// Bound to the tab control. ViewLedgerAsync sets it to switch to the ledger tab.
    /// </summary>
    [ObservableProperty] private int _selectedTab;
    /// <summary>
    /// True once any currency has a rate, so the view can show the list of currencies that already
    /// have rates.
    /// </summary>
    [ObservableProperty] private bool _hasAddedCurrencies;
    /// <summary>
    /// The picker's selection. Its change handler copies the code into RateCurrency.
    /// </summary>
    [ObservableProperty] private Currency _rateCurrencyItem;

    public ObservableCollection<RateCard> LatestRates { get; } = new();

    /// <summary>The grid under the edit form: every rate of one currency, newest first.</summary>
    public ObservableCollection<Rate> RateHistory { get; } = new();

    /// <summary>The currencies that already have a rate.</summary>
    public ObservableCollection<Currency> AddedCurrencyChoices { get; } = new();

    /// <summary>
    /// Reported through NotifyPropertyChangedFor on SelectedRate, so it updates whenever the
    /// selection does.
    /// </summary>
    public bool HasSelectedRate => SelectedRate != null;

    public bool HasParties => PartyCount > 0;

    /// <summary>What the number means, written under the picker.</summary>
    public string RateHint => (HomeCurrency == "" ? "Home" : HomeCurrency) + " for one unit of the foreign currency";

    /// <summary>
    /// All rates, a card per currency with its latest rate, and the currencies that have rates,
    /// in code order, each shown once.
    /// </summary>
    [RelayCommand]
    private async Task LoadRatesAsync()
    {
        try
        {
            // The whole rate list is fetched before anything is cleared, so a failed fetch leaves
            // the previous grids on screen.
            var all = await PelbeVanForex.RatesAsync();
            Rates.Clear();
            foreach (var r in all) Rates.Add(r);

            // One card per currency, with its latest and its previous rate.
            LatestRates.Clear();
            // Grouping by code gives one card per currency, in code order. Each group has at least
            // one row, so rows[0] is always the latest rate, and rows[1] exists only when there
            // are two or more.
            foreach (var g in all.GroupBy(r => r.Currency).OrderBy(g => g.Key))
            {
                var rows = g.OrderByDescending(r => r.Date).ToList();
                // A code missing from the catalog still gets a card, with the code itself as the
                // name and no symbol.
                var def = CurrencyChoices.FirstOrDefault(c => c.ISO == g.Key);
                LatestRates.Add(new RateCard(
                    g.Key,
                    def?.CurrencyName ?? g.Key,
                    def?.Symbol ?? "",
                    HomeCurrency,
                    rows[0],
                    rows.Count > 1 ? rows[1] : null,
                    rows.Count));
            }
            CurrencyCount = LatestRates.Count;
            // Distinct ignores case here, so rates stored as "usd" and "USD" give one picker
            // entry. PreferredEntry may return null for a code outside the catalog, and the Where
            // drops those.
            AddedCurrencyChoices.Clear();
            // The currencies that have rates, in code order.
            var added = all.Select(r => r.Currency).Distinct(StringComparer.OrdinalIgnoreCase)
                           .OrderBy(c => c)
                           .Select(c => PelbeVanForex.PreferredEntry(CurrencyChoices, c))
                           .Where(c => c != null).ToList();
            foreach (var c in added) AddedCurrencyChoices.Add(c);
            HasAddedCurrencies = AddedCurrencyChoices.Count > 0;
            // The empty case is handled first because Max throws on an empty sequence. Otherwise
            // the newest date is shown, for example "05 Jan 2024" style.
            LastRateDate = all.Count == 0 ? "—" : all.Max(r => r.Date).ToString("dd MMM yyyy");
            // Rates was just rebuilt, so the history grid and the counter preview (which reads
            // LatestRate from Rates) must be refreshed to match.
            RefreshHistory();
            UpdateCounterPreview();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    /// <summary>Refreshes the grid under the edit form, for the filter or the picked card.</summary>
    private void RefreshHistory()
    {
        // Filters the in-memory Rates rather than refetching. With RateFilter "USD" only rows
        // whose code is exactly "USD" are kept, and the caption becomes "USD rate history". With
        // "" every row is kept and the caption is "All rates".
        RateHistory.Clear();
        foreach (var r in Rates.Where(r => RateFilter == "" || r.Currency == RateFilter))
            RateHistory.Add(r);
        HistoryTitle = RateFilter == "" ? "All rates" : RateFilter + " rate history";
    }

    /// <summary>
    /// Clearing the card runs OnSelectedRateCardChanged, which empties the filter and refills the
    /// full history.
    /// </summary>
    [RelayCommand]
    private void ShowAllRates() => SelectedRateCard = null;

    partial void OnSelectedRateCardChanged(RateCard value)
    {
        // A null card maps to "", which means no filter.
        RateFilter = value?.Iso ?? "";
        RefreshHistory();
    }

    /// <summary>Fills the edit form with the picked rate.</summary>
    partial void OnSelectedRateChanged(Rate value)
    {
        // A null selection, as set by ResetRateForm, leaves the edit boxes to whatever the reset
        // wrote.
        if (value == null) return;
        // The previous item is kept when the code is not in the catalog. Setting the item also
        // writes RateCurrency through its handler, and the next line then sets the exact stored
        // code.
        RateCurrencyItem = CurrencyChoices.FirstOrDefault(c => c.ISO == value.Currency) ?? RateCurrencyItem;
        RateCurrency = value.Currency;
        RateDate = value.Date;
        RateValue = value.Value;
    }

    partial void OnRateCurrencyItemChanged(Currency value)
    {
        // Only a real pick writes the code. Clearing the picker to null leaves RateCurrency as it
        // is, so ResetRateForm clears that itself.
        if (value != null) RateCurrency = value.ISO;
    }

    /// <summary>
    /// Clears the selection first so OnSelectedRateChanged does not refill the boxes, then blanks
    /// each field.
    /// </summary>
    private void ResetRateForm()
    {
        SelectedRate = null;
        RateCurrencyItem = null;
        RateCurrency = "";
        RateDate = DateTime.Today;
        RateValue = 0;
    }

    [RelayCommand]
    private async Task SaveRateAsync()
    {
        try
        {
            // The date is stripped of its time part, and the source is tagged "manual" to set it
            // apart from feed rates.
            await PelbeVanForex.SetRateAsync(RateCurrency, RateDate.Date, RateValue, "manual");
            // The confirmation text is built before ResetRateForm wipes the boxes. A value of 83.5
            // prints as "83.5", and up to six decimals are kept.
            var saved = $"{RateCurrency.Trim().ToUpperInvariant()} {RateDate:dd-MM-yyyy} = {RateValue:0.######}";
            // The form is reset before the reload, so the refreshed grid does not reselect a row
            // into boxes that are about to be cleared.
            ResetRateForm();
            await LoadRatesAsync();
            MessageBox2.GetService().ShowS(saved, "Rate saved");
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    [RelayCommand]
    private async Task DeleteRateAsync()
    {
        // Taken into a local so the rate deleted is the one confirmed, even if the selection
        // changes during the awaited confirmation.
        var r = SelectedRate;
        if (r == null)
        {
            MessageBox2.GetService().Alert("Select a rate first.", Title);
            return;
        }
        if (!await FinanceTools.ConfirmAsync($"Delete the {r.Currency} rate of {r.Date:dd-MM-yyyy}?", Title))
            return;
        try
        {
            // A rate is identified by its currency and date, so those two fields are passed, not
            // the object itself.
            await PelbeVanForex.DeleteRateAsync(r.Currency, r.Date);
            await LoadRatesAsync();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    [RelayCommand]
    private async Task DeleteRateRowAsync(Rate r)
    {
        // Selecting the row makes the edit form show it and enables the Delete button.
        if (r == null) return;
        SelectedRate = r;
        await DeleteRateAsync();
    }

    /// <summary>
    /// Removes every rate of one currency from its card, after a confirmation that warns about
    /// ledgers kept in that currency.
    /// </summary>
    [RelayCommand]
    private async Task DeleteCurrencyRatesAsync(RateCard card)
    {
        if (card == null) return;
        // The plural is chosen from the count: 1 reads "Delete all 1 USD rate?", and 4 reads
        // "Delete all 4 USD rates?".
        if (!await FinanceTools.ConfirmAsync(
                $"Delete all {card.Count} {card.Iso} rate{(card.Count == 1 ? "" : "s")}? Ledgers of parties kept in {card.Iso} will have no rate to convert at until you enter one.",
                Title))
            return;
        try
        {
            await PelbeVanForex.DeleteCurrencyRatesAsync(card.Iso);
            // A card that is filtering the history by the deleted currency is dropped, so the grid
            // does not stay filtered to a code with no rows.
            if (SelectedRateCard?.Iso == card.Iso) SelectedRateCard = null;
            ResetRateForm();
            await LoadRatesAsync();
            // Counter quotes are built against market rates, so they are reloaded after those
            // rates go.
            await LoadCounterAsync();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    /// <summary>The feed's rate of the currency in the entry box, for the date in the box.</summary>
    [RelayCommand]
    private async Task FetchRateAsync()
    {
        // The entry box is normalised, so " usd" is looked up as "USD". Anything other than three
        // characters is treated as no currency chosen.
        var iso = RateCurrency.Trim().ToUpperInvariant();
        if (iso.Length != 3)
        {
            MessageBox2.GetService().Alert("Choose the currency first.", Title);
            return;
        }
        IsBusy = true;
        try
        {
            // Asks the feed for this one code on the date in the box. The result is a dictionary
            // keyed by code.
            var rates = await PelbeVanForex.FetchRatesAsync(new[] { iso }, RateDate.Date);
            if (rates.TryGetValue(iso, out var value))
            {
                // Only the box is filled. Nothing is saved until SaveRateAsync runs, and the
                // return still passes through finally, which clears IsBusy.
                RateValue = value;
                return;
            }
            MessageBox2.GetService().Alert(
                $"The rate feed has no {iso} rate for {RateDate:dd-MM-yyyy}. Enter it by hand.", Title);
        }
        catch (HttpRequestException ex)
        {
            MessageBox2.GetService().Alert("The rate feed could not be reached: " + ex.Message, Title);
        }
        catch (TaskCanceledException)
        {
            MessageBox2.GetService().Alert(
                "The rate feed did not answer in time. Try again, or enter the rate by hand.", Title);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        finally { IsBusy = false; }
    }

    /// <summary>
    /// Today's rate for every foreign currency in use, in one go; the one in the entry box is
    /// added so it can be fetched alongside.
    /// </summary>
    [RelayCommand]
    private async Task FetchAllRatesAsync()
    {
        // Set before the try so the finally always pairs with it.
        IsBusy = true;
        try
        {
            // The code in the entry box is added to the currencies in use when it is a
            // three-letter code, is not the home currency, and is not already listed.
            string iso = RateCurrency.Trim().ToUpperInvariant();
            var currencies = await PelbeVanForex.UsedCurrenciesAsync();
            if (iso.Length == 3 && iso != HomeCurrency && !currencies.Contains(iso)) currencies.Add(iso);
            if (currencies.Count == 0)
            {
                MessageBox2.GetService().Alert(
                    "No foreign currency is in use yet. Choose a currency above, or add one under "
                    + "At the counter or Parties.",
                    Title);
                return;
            }
            // Rates are saved for today, whatever date is in the entry box. The returned
            // dictionary holds only the codes that the feed answered.
            var saved = await PelbeVanForex.SaveLiveRatesAsync(currencies, DateTime.Today);
            // Reloaded before any message is shown, so the grid already includes the saved rates
            // even when some codes were missing.
            await LoadRatesAsync();
            // For example, asking for USD and EUR with only USD saved leaves EUR in notFound. The
            // message then lists the USD rate followed by "not in the feed: EUR".
            var notFound = currencies.Where(c => !saved.ContainsKey(c)).ToList();
            if (saved.Count == 0)
            {
                MessageBox2.GetService().Alert(
                    "The rate feed had no rate for " + string.Join(", ", currencies) + ".",
                    Title);
                return;
            }
            MessageBox2.GetService().ShowS(
                string.Join(", ", saved.Select(kv => $"{kv.Key} {kv.Value:0.####}"))
                + (notFound.Count > 0
                    ? "  ·  not in the feed: " + string.Join(", ", notFound)
                    : ""),
                "Today's rates saved",
                5);
        }
        catch (HttpRequestException ex)
        {
            MessageBox2.GetService().Alert("The rate feed could not be reached: " + ex.Message, Title);
        }
        catch (TaskCanceledException)
        {
            MessageBox2.GetService().Alert(
                "The rate feed did not answer in time. Try again, or enter the rates by hand.", Title);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        finally { IsBusy = false; }
    }

    // — AT THE COUNTER —

    /// <summary>The foreign currencies set up at the counter, with today's counter rate.</summary>
    public ObservableCollection<CounterCard> CounterCards { get; } = new();

    [ObservableProperty] private bool _hasCounter;
    [ObservableProperty] private Currency _counterCurrencyItem;
    [ObservableProperty] private string _counterCurrency = "";

    /// <summary>
    /// The keys "amount", "percent" and "fixed" are the same strings that CounterMarginHint and
    /// UpdateCounterPreview test for, and the form starts on "amount".
    /// </summary>
    public IReadOnlyList<FinanceChoice> CounterModes { get; } = new List<FinanceChoice>
    {
        new FinanceChoice("amount", "Market rate less an amount"),
        new FinanceChoice("percent", "Market rate less a %"),
        new FinanceChoice("fixed", "A fixed rate"),
    };

    /// <summary>
    /// The value passed into CounterSetting with the margin when previewing and saving.
    /// </summary>
    [ObservableProperty] private string _counterMode = "amount";
    [ObservableProperty] private double _counterMargin;
    [ObservableProperty] private bool _counterAccept = true;

    /// <summary>What the counter rate comes to against the latest market rate.</summary>
    [ObservableProperty] private string _counterPreview = "";

    /// <summary>
    /// CounterPreviewIsLoss flags a preview in which the customer gets more than market.
    /// CounterNoMarket flags a non-fixed mode with no market rate to work from.
    /// </summary>
    [ObservableProperty] private bool _counterPreviewIsLoss;
    [ObservableProperty] private bool _counterNoMarket;
    /// <summary>
    /// True while an existing counter card is loaded into the form by EditCounter. It is cleared by
    /// a reset.
    /// </summary>
    [ObservableProperty] private bool _counterEditing;

    /// <summary>The caption of the margin box, for the chosen mode.</summary>
    public string CounterMarginHint => CounterMode switch
    {
        "percent" => "Margin %",
        "fixed" => HomeOr + " for 1 unit",
        _ => "Margin (" + HomeOr + " per unit)",
    };

    /// <summary>The latest rate of a currency up to today, or null.</summary>
    private Rate LatestRate(string iso) =>
        Rates.Where(r => r.Currency == iso && r.Date <= DateTime.Today)
             .OrderByDescending(r => r.Date)
             .FirstOrDefault();

    /// <summary>
    /// As with the rate picker, a null pick leaves CounterCurrency alone, but the preview is still
    /// refreshed.
    /// </summary>
    partial void OnCounterCurrencyItemChanged(Currency value)
    {
        if (value != null) CounterCurrency = value.ISO;
        UpdateCounterPreview();
    }

    /// <summary>
    /// The margin caption depends on the mode, so it is re-announced along with the preview.
    /// </summary>
    partial void OnCounterModeChanged(string value)
    {
        OnPropertyChanged(nameof(CounterMarginHint));
        UpdateCounterPreview();
    }

    partial void OnCounterMarginChanged(double value)
    {
        UpdateCounterPreview();
    }

    /// <summary>
    /// Builds a throwaway CounterSetting from the form and compares its counter rate with the
    /// latest market rate up to today. For a market rate of 83.50 and a counter rate of 82.00, the
    /// gain is 1.50 and the text ends "you gain 1.50 per USD". A counter rate of 84.00 gives a gain
    /// of -0.50, which is worded as a loss and flagged.
    /// </summary>
    private void UpdateCounterPreview()
    {
        string iso = (CounterCurrency ?? "").Trim().ToUpperInvariant();
        // Cleared on every pass so a stale flag from a previous currency does not linger.
        CounterNoMarket = false;
        if (iso.Length != 3)
        {
            CounterPreview = "";
            CounterPreviewIsLoss = false;
            return;
        }
        var setting = new CounterSetting { Currency = iso, Mode = CounterMode, Margin = CounterMargin };
        var market = LatestRate(iso);
        // The market value is null when no rate exists, and CounterSetting decides what rate, if
        // any, that leaves.
        double? counter = setting.CounterRate(market?.Value);
        if (market == null)
        {
            // With no market rate, only a fixed mode can still show a rate, so the no-market flag
            // is raised for the other modes.
            CounterNoMarket = CounterMode != "fixed";
            CounterPreview = counter is double fixedRate
                ? $"You take 1 {iso} as {fixedRate:0.00##} {HomeOr}. No market rate is entered yet, so the margin cannot be shown."
                : "No " + iso + " market rate is entered yet. Fetch today's rate or enter it under Exchange rates.";
            CounterPreviewIsLoss = false;
            return;
        }
        // A market rate exists but no counter rate came back. This is treated as a margin that
        // leaves no positive rate.
        if (counter is not double rate)
        {
            CounterPreview = "Enter a margin that leaves a rate above zero.";
            CounterPreviewIsLoss = true;
            return;
        }
        // Rounded to four places so that floating-point residue does not turn an exact match into
        // a tiny gain or loss.
        double gain = Math.Round(market.Value - rate, 4);
        CounterPreviewIsLoss = gain < 0;
        CounterPreview = $"Market {market.Value:0.00##} ({market.Date:dd MMM}) → you take 1 {iso} as {rate:0.00##} {HomeOr}  ·  "
                         + (gain > 0 ? $"you gain {gain:0.00##} per {iso}"
                            : gain < 0 ? $"you lose {-gain:0.00##} per {iso}: the customer gets more than the market rate"
                            : "no margin");
    }

    private async Task LoadCounterAsync()
    {
        try
        {
            // Quotes are taken as of today, so each card shows today's counter rate.
            var quotes = await PelbeVanForex.CounterQuotesAsync(DateTime.Today);
            CounterCards.Clear();
            // Every card is built with HomeOr, so the cards show "Home" until the home currency is
            // known.
            foreach (var q in quotes) CounterCards.Add(new CounterCard(q, HomeOr));
            HasCounter = CounterCards.Count > 0;
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    /// <summary>
    /// Each assignment here can run UpdateCounterPreview through the change handlers. The final
    /// explicit call makes sure the preview matches the cleared form even when no value actually
    /// changed.
    /// </summary>
    private void ResetCounterForm()
    {
        // Clearing the item does not clear CounterCurrency, because the handler ignores null, so
        // the next line does that.
        CounterCurrencyItem = null;
        CounterCurrency = "";
        CounterMode = "amount";
        CounterMargin = 0;
        CounterAccept = true;
        CounterEditing = false;
        UpdateCounterPreview();
    }

    [RelayCommand]
    private async Task SaveCounterAsync()
    {
        try
        {
            // Normalised as in the preview, so the saved code matches the one that was previewed.
            string iso = (CounterCurrency ?? "").Trim().ToUpperInvariant();
            if (iso.Length != 3)
            {
                MessageBox2.GetService().Alert("Choose the currency first.", Title);
                return;
            }
            await PelbeVanForex.SetCounterAsync(new CounterSetting
            {
                Currency = iso,
                Accept = CounterAccept,
                Mode = CounterMode,
                Margin = CounterMargin
            });
            // The form is reset first. The card is then looked up after the reload, so the message
            // reflects what was stored.
            ResetCounterForm();
            await LoadCounterAsync();
            // Billing receives the updated counter currencies after each save.
            await RefreshBillingAsync();
            var card = CounterCards.FirstOrDefault(c => c.Currency == iso);
            MessageBox2.GetService().ShowS(
                iso + " is " + (card?.Accept == false ? "kept but not taken" : "taken") + " at the counter.",
                Title,
                2);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    [RelayCommand]
    private void CancelCounter()
    {
        ResetCounterForm();
    }

    [RelayCommand]
    private void EditCounter(CounterCard card)
    {
        if (card == null) return;
        // PreferredEntry can return null for a code outside the catalog, so CounterCurrency is
        // also set directly to keep the code in the form.
        CounterCurrencyItem = PelbeVanForex.PreferredEntry(CurrencyChoices, card.Currency);
        CounterCurrency = card.Currency;
        CounterMode = card.Quote.Setting.Mode;
        CounterMargin = card.Quote.Setting.Margin;
        CounterAccept = card.Accept;
        CounterEditing = true;
        // Run once more after all fields are set, so the preview reflects the whole loaded setting
        // and not a partly filled form.
        UpdateCounterPreview();
    }

    [RelayCommand]
    private async Task RemoveCounterAsync(CounterCard card)
    {
        if (card == null) return;
        if (!await FinanceTools.ConfirmAsync(
                "Stop taking " + card.Currency + " at the counter? Bills already taken in it stay as they are.",
                Title))
            return;
        try
        {
            // Billing is refreshed after the removal so it stops offering the currency.
            await PelbeVanForex.RemoveCounterAsync(card.Currency);
            await LoadCounterAsync();
            await RefreshBillingAsync();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    /// <summary>Today's rate for the counter currencies and the one in the entry box.</summary>
    [RelayCommand]
    private async Task FetchCounterRatesAsync()
    {
        // The currencies of the counter cards, plus the entry box code if it is a valid new code.
        // This check runs before IsBusy is raised, so an empty request never shows the busy state.
        var codes = CounterCards.Select(c => c.Currency).ToList();
        string iso = (CounterCurrency ?? "").Trim().ToUpperInvariant();
        if (iso.Length == 3 && !codes.Contains(iso)) codes.Add(iso);
        if (codes.Count == 0)
        {
            MessageBox2.GetService().Alert("Choose a currency first.", Title);
            return;
        }
        IsBusy = true;
        try
        {
            var saved = await PelbeVanForex.SaveLiveRatesAsync(codes, DateTime.Today);
            // Rates, counter cards, preview and billing are refreshed in that order, because the
            // cards and the preview read the newly saved rates.
            await LoadRatesAsync();
            await LoadCounterAsync();
            UpdateCounterPreview();
            await RefreshBillingAsync();
            if (saved.Count == 0)
            {
                MessageBox2.GetService().Alert(
                    "The rate feed had no rate for " + string.Join(", ", codes) + ".", Title);
                return;
            }
            MessageBox2.GetService().ShowS(
                string.Join(", ", saved.Select(kv => $"{kv.Key} {kv.Value:0.####}")),
                "Today's rates saved",
                4);
        }
        catch (HttpRequestException ex)
        {
            MessageBox2.GetService().Alert("The rate feed could not be reached: " + ex.Message, Title);
        }
        catch (TaskCanceledException)
        {
            MessageBox2.GetService().Alert(
                "The rate feed did not answer in time. Try again, or enter the rates by hand.", Title);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        finally { IsBusy = false; }
    }

    /// <summary>Passes the counter currencies on to billing.</summary>
    private static async Task RefreshBillingAsync()
    {
        try
        {
            await PelbeVanForex.ApplyToBillingAsync(PelbevanPref._runtime._CurrencyList.MultiCurrency);
        }
        catch (Exception)
        {
            // Billing keeps what it had if this fails.
        }
    }

    // — CASH —

    [ObservableProperty] private DateTime _cashOn = DateTime.Today;
    /// <summary>
    /// HasCash and HasCashExchanges switch the empty-state views. The three amounts are totals over
    /// the holdings, rounded to two places.
    /// </summary>
    [ObservableProperty] private bool _hasCash;
    [ObservableProperty] private bool _hasCashExchanges;
    [ObservableProperty] private double _cashCounterMargin;
    [ObservableProperty] private double _cashUnrealised;
    [ObservableProperty] private double _cashRealised;

    /// <summary>The foreign cash in hand, a card per currency.</summary>
    public ObservableCollection<CashCard> CashCards { get; } = new();

    /// <summary>The latest foreign cash taken, newest first.</summary>
    public ObservableCollection<CashReceiptRow> CashReceipts { get; } = new();

    public ObservableCollection<CashExchangeRow> CashExchanges { get; } = new();

    /// <summary>Where the home currency of an exchange goes: cash, or a ledger of group 3.</summary>
    public ObservableCollection<FinanceChoice> CashAccounts { get; } = new();

    /// <summary>
    /// The exchange dialog's state. It is open while ExchangeOpen is true, works against
    /// ExchangeCard, and ExToAccountId "0" matches the Cash entry that LoadCashAccountsAsync puts
    /// first.
    /// </summary>
    [ObservableProperty] private bool _exchangeOpen;
    [ObservableProperty] private CashCard _exchangeCard;
    [ObservableProperty] private DateTime _exDate = DateTime.Today;
    [ObservableProperty] private double _exForeign;
    [ObservableProperty] private double _exReceived;
    [ObservableProperty] private string _exToAccountId = "0";
    [ObservableProperty] private string _exNote = "";
    [ObservableProperty] private string _exGainText = "";
    [ObservableProperty] private bool _exIsLoss;

    /// <summary>
    /// Changing the date reloads cash without awaiting. Holdings and receipts are read as of the
    /// new date.
    /// </summary>
    partial void OnCashOnChanged(DateTime value)
    {
        _ = LoadCashAsync();
    }

    /// <summary>
    /// Both amounts feed the gain text, so either edit recomputes it.
    /// </summary>
    partial void OnExForeignChanged(double value)
    {
        UpdateExGain();
    }

    partial void OnExReceivedChanged(double value)
    {
        UpdateExGain();
    }

    [RelayCommand]
    private async Task LoadCashAsync()
    {
        try
        {
            // All three fetches finish before any grid is cleared, so a failure part-way leaves
            // the previous cash view intact.
            var holdings = await PelbeVanForex.CashHoldingsAsync(CashOn.Date);
            var receipts = await PelbeVanForex.CashReceiptsAsync(CashOn.Date);
            var exchanges = await PelbeVanForex.CashExchangesAsync();
            CashCards.Clear();
            foreach (var h in holdings) CashCards.Add(new CashCard(h, HomeOr));
            CashReceipts.Clear();
            // The newest receipts come first, with at most 300 kept on screen.
            foreach (var r in receipts.OrderByDescending(r => r.Date).Take(300))
                CashReceipts.Add(new CashReceiptRow(r));
            CashExchanges.Clear();
            foreach (var x in exchanges) CashExchanges.Add(new CashExchangeRow(x));
            HasCash = CashCards.Count > 0 || CashReceipts.Count > 0;
            HasCashExchanges = CashExchanges.Count > 0;
            CashCounterMargin = Math.Round(holdings.Sum(h => h.CounterMargin), 2);
            // A holding with no unrealised figure counts as zero in the total.
            CashUnrealised = Math.Round(holdings.Sum(h => h.Unrealised ?? 0), 2);
            CashRealised = Math.Round(holdings.Sum(h => h.Realised), 2);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    /// <summary>The gain or loss of the exchange being entered, against what the books carry.</summary>
    private void UpdateExGain()
    {
        // No text is shown without a holding that has cash in hand and a positive amount to
        // exchange.
        var holding = ExchangeCard?.Holding;
        if (holding == null || holding.OnHand <= 0 || ExForeign <= 0)
        {
            ExGainText = "";
            return;
        }
        // All of it carries the whole booked amount out; part of it, its share.
        double booked = ExForeign >= holding.OnHand - 0.005
            ? holding.BookedOnHand
            : Math.Round(holding.BookedOnHand * ExForeign / holding.OnHand, 2);
        // Rounded to cents, so a negative value below half a cent counts as no loss.
        double gain = Math.Round(ExReceived - booked, 2);
        ExIsLoss = gain < 0;
        ExGainText = $"Carried in the books at {booked:N2}  ·  {(gain >= 0 ? "gain" : "loss")} on this: {(gain >= 0 ? "+" : "−")}{Math.Abs(gain):N2} {HomeOr}";
    }

    private async Task LoadCashAccountsAsync()
    {
        try
        {
            var all = await FinanceTools.AllLedgersAsync();
            CashAccounts.Clear();
            // Cash is always the first choice, under id "0". The ledger filter then skips id "0",
            // so Cash is not listed twice.
            CashAccounts.Add(new FinanceChoice("0", "Cash"));
            foreach (var a in FinanceTools.GeneralLedgers(all).Where(a => a.GroupID == "3" && a.id != "0"))
                CashAccounts.Add(new FinanceChoice(a.id, a.Name));
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    [RelayCommand]
    private async Task OpenExchangeAsync(CashCard card)
    {
        if (card == null) return;
        // A card with nothing on hand opens no dialog.
        if (card.Holding.OnHand <= 0)
        {
            MessageBox2.GetService().Alert("There is no " + card.Currency + " cash in hand.", Title);
            return;
        }
        // The account list is loaded on the first open only. Later opens reuse it.
        if (CashAccounts.Count == 0) await LoadCashAccountsAsync();
        // The card is set before the amounts, so the change handlers that recompute the gain
        // already see the right holding.
        ExchangeCard = card;
        ExDate = DateTime.Today;
        ExForeign = card.Holding.OnHand;
        // The dialog starts by exchanging everything on hand for its current worth, or for its
        // booked amount when there is no worth.
        ExReceived = card.Holding.Worth ?? card.Holding.BookedOnHand;
        ExToAccountId = "0";
        ExNote = "";
        ExchangeOpen = true;
        // Called explicitly because the setters above raise their handlers only when a value
        // actually changes.
        UpdateExGain();
    }

    [RelayCommand]
    private void CancelExchange()
    {
        ExchangeOpen = false;
        ExchangeCard = null;
    }

    [RelayCommand]
    private async Task PostExchangeAsync()
    {
        var card = ExchangeCard;
        if (card == null) return;
        IsBusy = true;
        try
        {
            // The dialog closes only after the post succeeds. On failure it stays open with the
            // entries intact.
            string jvno = await PelbeVanForex.ExchangeCashAsync(
                ExDate.Date, card.Currency, ExForeign, ExReceived, ExToAccountId, ExNote, new DesktopNumberSource());
            ExchangeOpen = false;
            ExchangeCard = null;
            await LoadCashAsync();
            MessageBox2.GetService().ShowS("Posted as journal " + jvno + ".", Title, 4);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        finally { IsBusy = false; }
    }

    [RelayCommand]
    private async Task UndoExchangeAsync(CashExchangeRow row)
    {
        if (row == null) return;
        if (!await FinanceTools.ConfirmAsync(
                $"Undo the {row.Exchange.Currency} exchange of {row.Exchange.Date:dd-MM-yyyy}? Its journal {row.Exchange.Jvno} is removed.",
                Title))
            return;
        try
        {
            // The exchange is undone by its id, and the cash view is reloaded to show the holding
            // restored.
            await PelbeVanForex.UndoCashExchangeAsync(row.Exchange.Id);
            await LoadCashAsync();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    // — PARTIES —

    /// <summary>The foreign-currency parties.</summary>
    public ObservableCollection<Party> Parties { get; } = new();

    /// <summary>The party behind the edit form. Set when you pick a row.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedParty))]
    private Party _selectedParty;

    public bool HasSelectedParty => SelectedParty != null;

    /// <summary>Every ledger that can be made foreign-currency.</summary>
    public ObservableCollection<PartyCandidate> Candidates { get; } = new();

    /// <summary>
    /// CandidateId must match the Id of an entry in Candidates, because SetPartyAsync looks it up
    /// there. PartyCurrency is the code that gets saved.
    /// </summary>
    [ObservableProperty] private string _candidateId = "";
    [ObservableProperty] private string _partyCurrency = "";

    /// <summary>The currency picked for the party.</summary>
    [ObservableProperty] private Currency _partyCurrencyItem;

    /// <summary>The ids of the foreign-currency parties.</summary>
    [ObservableProperty] private List<string> _partyIds = new();

    /// <summary>Which party the ledger tab is reading.</summary>
    [ObservableProperty] private string _ledgerPartyId = "";

    [ObservableProperty] private DateTime _ledgerTo = DateTime.Today;
    [ObservableProperty] private string _ledgerSummary = "";

    /// <summary>The chosen line of the ledger, to set a per-document rate behind it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedLine))]
    private ForexLedgerRow _selectedLine;

    /// <summary>
    /// The rate edit box for a ledger line. It is filled from the chosen line and sent by
    /// SetDocRateAsync.
    /// </summary>
    [ObservableProperty] private double _docRate;

    /// <summary>The ledger itself, under the heading.</summary>
    public ObservableCollection<ForexLedgerRow> LedgerLines { get; } = new();
    /// <summary>
    /// Conversions that the ledger build could not make, listed under the ledger.
    /// </summary>
    public ObservableCollection<string> LedgerWarnings { get; } = new();

    public ObservableCollection<PartyCard> PartyCards { get; } = new();

    /// <summary>The summary bar under the ledger, shown only after a Show.</summary>
    [ObservableProperty] private bool _hasLedger;
    /// <summary>
    /// Summary figures of the last ledger shown. Worth and unrealised are zero when no rate is
    /// entered up to the ledger date.
    /// </summary>
    [ObservableProperty] private string _ledgerCurrency = "";
    [ObservableProperty] private double _ledgerForeign;
    [ObservableProperty] private double _ledgerHome;
    [ObservableProperty] private double _ledgerWorth;
    [ObservableProperty] private double _ledgerUnrealised;
    [ObservableProperty] private string _ledgerRateText = "";

    /// <summary>
    /// Only document lines take a rate of their own. Revaluation rows, the opening line and lines
    /// with no reference are excluded, matching the guard in ApplyDocRateAsync.
    /// </summary>
    public bool HasSelectedLine => SelectedLine != null && !SelectedLine.Revaluation
                                   && SelectedLine.Reference is not ("Opening" or "");

    /// <summary>The party whose ledger is on screen.</summary>
    private Party _ledgerParty;

    /// <summary>Every foreign-currency party, with a card for each.</summary>
    private async Task LoadPartiesAsync()
    {
        try
        {
            // Parties is rebuilt with fresh objects, so the selection is carried over by id and
            // becomes null when that party is no longer listed.
            string? keep = SelectedParty?.Id;
            var all = await PelbeVanForex.PartiesAsync();
            Parties.Clear();
            foreach (var p in all) Parties.Add(p);
            // Reassigning the selection runs OnSelectedPartyChanged, which refills the party form
            // from the refreshed object.
            SelectedParty = keep == null
                ? null
                : Parties.FirstOrDefault(z => z.Id == keep);

            PartyCards.Clear();
            foreach (var p in all) PartyCards.Add(new PartyCard(p));
            PartyIds = all.Select(p => p.Id).ToList();
            PartyCount = all.Count;
            // A ledger on screen follows its party; take it off if the party went.
            if (LedgerPartyId != "" && !Parties.Any(p => p.Id == LedgerPartyId)) LedgerPartyId = "";
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    /// <summary>
    /// Active ledgers that can take a foreign currency, locations left out: other accounts first,
    /// then suppliers, then customers, each in name order.
    /// </summary>
    private async Task LoadCandidatesAsync()
    {
        try
        {
            // Every ledger is read and then filtered here on screen. Only active ledgers with an
            // id that are not locations remain.
            var all = await FinanceTools.AllLedgersAsync();
            Candidates.Clear();
            // Only customers, suppliers and ledger accounts (the types up to Account) can take a
            // foreign currency. This relies on the order of AccountTypes. Sort keys: other accounts 0, suppliers 1,
            // AccountTypes.Account 2, which is labelled customer.
            foreach (var a in all.Where(a => a.isActive && !string.IsNullOrEmpty(a.id) && !a.IsLocation
                                             && a.AccType <= AccountTypes.Account)
                                 .OrderBy(a => a.AccType == AccountTypes.Account ? 2 : a.AccType == AccountTypes.Supplier ? 1 : 0)
                                 .ThenBy(a => a.Name, StringComparer.OrdinalIgnoreCase))
            {
                // The label shows the kind after two spaces, for example "Rent  (account)".
                string kind = a.AccType == AccountTypes.Account ? "customer"
                              : a.AccType == AccountTypes.Supplier ? "supplier" : "account";
                Candidates.Add(new PartyCandidate(a.id, kind, a.Name + "  (" + kind + ")"));
            }
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    /// <summary>Fills the party form with the picked party.</summary>
    partial void OnSelectedPartyChanged(Party value)
    {
        // A null selection leaves the form as it is.
        if (value == null) return;
        CandidateId = value.Id;
        // Keeps the previous picker item when the code is not in the catalog, then sets the code
        // itself.
        PartyCurrencyItem = PelbeVanForex.PreferredEntry(CurrencyChoices, value.Currency) ?? PartyCurrencyItem;
        PartyCurrency = value.Currency;
    }

    /// <summary>Sets a party's currency, adds the party if it is not yet on the list.</summary>
    [RelayCommand]
    private async Task SetPartyAsync()
    {
        // The chosen id must be a current candidate. A stale or empty id stops here.
        var candidate = Candidates.FirstOrDefault(x => x.Id == CandidateId);
        if (candidate == null)
        {
            MessageBox2.GetService().Alert("Choose a customer, supplier or ledger.", Title);
            return;
        }
        // The entry is normalised, so " usd" becomes "USD". It must then be exactly three
        // characters and must differ from the home code.
        string cur = (PartyCurrency ?? "").Trim().ToUpperInvariant();
        if (cur.Length != 3)
        {
            MessageBox2.GetService().Alert("The currency is a three-letter code such as USD.", Title);
            return;
        }
        if (cur == HomeCurrency)
        {
            MessageBox2.GetService().Alert(
                cur + " is the home currency. Choose the party's foreign currency.", Title);
            return;
        }

        try
        {
            await PelbeVanForex.SetPartyAsync(candidate.Id, candidate.Kind, cur);
            await LoadPartiesAsync();
            // The saved party is reselected after the reload, so the form keeps showing it.
            SelectedParty = Parties.FirstOrDefault(p => p.Id == candidate.Id);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    /// <summary>Takes the party off the foreign-currency list. Postings already made are untouched.</summary>
    [RelayCommand]
    private async Task RemovePartyAsync()
    {
        var selected = SelectedParty;
        if (selected == null)
        {
            MessageBox2.GetService().Alert("Select a party first.", Title);
            return;
        }
        if (!await FinanceTools.ConfirmAsync(
                "Take " + selected.Name + " off the foreign-currency list? Its postings stay as they are.",
                Title))
        {
            return;
        }
        try
        {
            // Removal goes through SetPartyAsync with an empty currency, and the reload then drops
            // the party from every list.
            await PelbeVanForex.SetPartyAsync(selected.Id, selected.Kind, "");
            await LoadPartiesAsync();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    [RelayCommand]
    private async Task ViewLedgerAsync(PartyCard card)
    {
        if (card == null) return;
        // The party is chosen and the tab switched before the load, so the ledger opens on screen
        // already filled.
        LedgerPartyId = card.Party.Id;
        SelectedTab = TabLedger;
        await LoadLedgerAsync();
    }

    [RelayCommand]
    private async Task RemovePartyCardAsync(PartyCard card)
    {
        if (card == null) return;
        // Selects the card's party and then reuses RemovePartyAsync, so the same confirmation and
        // checks apply.
        SelectedParty = Parties.FirstOrDefault(p => p.Id == card.Party.Id);
        await RemovePartyAsync();
    }

    /// <summary>
    /// The party's ledger in its own currency up to the chosen date, with the conversions that
    /// could not be made listed, and the balance's worth at the latest rate up to that date.
    /// </summary>
    [RelayCommand]
    private async Task LoadLedgerAsync()
    {
        // The party comes from LedgerPartyId. An id that is no longer listed stops with an alert.
        var party = Parties.FirstOrDefault(p => p.Id == LedgerPartyId);
        if (party == null)
        {
            MessageBox2.GetService().Alert("Choose a foreign-currency party.", Title);
            return;
        }
        IsBusy = true;
        try
        {
            // Postings run up to the ledger date, with the time part stripped, and the rate book
            // is loaded fresh for the build.
            var postings = await FinanceTools.ForexPostingsAsync(party, LedgerTo.Date);
            var ledger = await PelbeVanForex.BuildLedgerAsync(party, postings, await PelbeVanForex.RateBook.LoadAsync());

            // Remembered so that per-document rate edits go to the party whose ledger is on
            // screen, even if the picker changes afterwards.
            _ledgerParty = party;
            LedgerLines.Clear();
            foreach (var l in ledger.Lines) LedgerLines.Add(new ForexLedgerRow(l));
            LedgerWarnings.Clear();
            foreach (var w in ledger.Warnings) LedgerWarnings.Add(w);

            LedgerSummary =
                $"{party.Name}: balance {party.Currency} {ledger.ForeignBalance:N2}   ·   in the books {ledger.Home} {ledger.HomeBalance:N2}";
            LedgerCurrency = party.Currency;
            LedgerForeign = ledger.ForeignBalance;
            LedgerHome = ledger.HomeBalance;

            // Worth uses the latest entered rate on or before the ledger date, not today. For
            // example, a balance of 1,000 at 83.25 is worth 83,250.00. Against 82,900.00 in the
            // books, that leaves 350.00 unrealised.
            var rate = Rates.Where(r => r.Currency == party.Currency && r.Date <= LedgerTo.Date)
                           .OrderByDescending(r => r.Date).FirstOrDefault();
            LedgerRateText = rate == null ? "no rate entered" : $"at {rate.Value:0.####} on {rate.Date:dd MMM yyyy}";
            LedgerWorth = rate == null ? 0 : Math.Round(ledger.ForeignBalance * rate.Value, 2);
            LedgerUnrealised = rate == null ? 0 : Math.Round(LedgerWorth - ledger.HomeBalance, 2);
            HasLedger = true;
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        finally { IsBusy = false; }
    }

    partial void OnSelectedLineChanged(ForexLedgerRow value)
    {
        // Show the line's current rate in the box.
        if (value != null) DocRate = value.Rate;
    }

    /// <summary>Takes the code of the picked currency.</summary>
    partial void OnPartyCurrencyItemChanged(Currency value)
    {
        if (value != null) PartyCurrency = value.ISO;
    }

    /// <summary>Sets the rate one document took, and refreshes the ledger behind it.</summary>
    [RelayCommand]
    private async Task SetDocRateAsync()
    {
        // Sends the rate in the box for the chosen line.
        await ApplyDocRateAsync(DocRate);
    }

    [RelayCommand]
    private async Task ClearDocRateAsync()
    {
        // A rate of 0 is what this command sends to clear a document's own rate.
        await ApplyDocRateAsync(0);
    }

    private async Task ApplyDocRateAsync(double rate)
    {
        var line = SelectedLine;
        // This is the same rule as HasSelectedLine, checked again here because the command can run
        // without the view checking first. A ledger must also have been shown.
        if (_ledgerParty == null || line == null || line.Revaluation || line.Reference == "Opening" || line.Reference == "")
        {
            MessageBox2.GetService().Alert("Select a document line of the ledger.", Title);
            return;
        }
        if (rate < 0)
        {
            MessageBox2.GetService().Alert("The rate cannot be negative.", Title);
            return;
        }

        try
        {
            await PelbeVanForex.SetDocRateAsync(_ledgerParty.Id, line.Reference, rate);
            // The reference is kept before the reload, because LoadLedgerAsync rebuilds
            // LedgerLines and the old row object goes away.
            string reference = line.Reference;
            // Pinned to the party just edited, so the reload shows that party even if the picker
            // has moved on.
            LedgerPartyId = _ledgerParty.Id;
            await LoadLedgerAsync();
            // The edited line is reselected by reference. Its change handler then shows the line's
            // new rate in the box.
            SelectedLine = LedgerLines.FirstOrDefault(l => l.Reference == reference);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    // — REVALUE —

    /// <summary>The preview the date last drew, a row per party.</summary>
    public ObservableCollection<RevalRow> RevalPreview { get; } = new();

    /// <summary>Every revaluation already posted.</summary>
    public ObservableCollection<RevalRun> Revaluations { get; } = new();

    /// <summary>The last drawn preview, as cards.</summary>
    public ObservableCollection<RevalCard> RevalCards { get; } = new();

    /// <summary>
    /// The revaluation date, which starts on the last day of the previous month.
    /// </summary>
    [ObservableProperty] private DateTime _revalOn;

    [ObservableProperty] private string _revalText = "";
    /// <summary>
    /// Enabled only by a preview that has rows to post. A date change or a successful post turns it
    /// off again.
    /// </summary>
    [ObservableProperty] private bool _canPostReval;

    /// <summary>The date the preview was drawn for, so Post posts that day and not the one now on the box.</summary>
    private DateTime _previewedOn;

    /// <summary>
    /// Counts and net of the rows to post in the last preview.
    /// </summary>
    [ObservableProperty] private bool _hasRevalPreview;
    [ObservableProperty] private int _revalPartyCount;
    [ObservableProperty] private double _revalNet;
    [ObservableProperty] private bool _hasRevaluations;

    /// <summary>
    /// A preview drawn for another day must not be posted, so posting stays off until the new date
    /// is previewed.
    /// </summary>
    partial void OnRevalOnChanged(DateTime value)
    {
        // A new day is a new preview to set eyes on.
        CanPostReval = false;
    }

    /// <summary>Draws the revaluation as on the chosen date, without posting anything.</summary>
    [RelayCommand]
    private async Task PreviewRevaluationAsync()
    {
        IsBusy = true;
        try
        {
            // Captured once so that the posting fetch inside the lambda and the stored preview
            // date are the same day.
            var date = RevalOn.Date;
            var rows = await PelbeVanForex.PreviewRevaluationAsync(date,
                p => FinanceTools.ForexPostingsAsync(p, date));

            RevalPreview.Clear();
            foreach (var r in rows) RevalPreview.Add(r);
            RevalCards.Clear();
            foreach (var r in rows) RevalCards.Add(new RevalCard(r, HomeCurrency));
            _previewedOn = date;

            var toPost = rows.Where(r => r.ToPost).ToList();
            int blocked = rows.Count(r => r.Blocked);
            // The net is the sum of the differences of the rows to post. Differences of +200 and
            // -350 give -150.00, which is shown as a net loss of 150.00.
            double net = Math.Round(toPost.Sum(r => r.Difference), 2);

            RevalPartyCount = toPost.Count;
            RevalNet = net;
            HasRevalPreview = rows.Count > 0;
            CanPostReval = toPost.Count > 0;

            // No rows means no parties. With no rows to post and none blocked, everything already
            // agrees. With no rows to post but some blocked, a later revaluation is in the way.
            // Otherwise the count is worded "1 party" or "2 parties" with the net.
            RevalText = rows.Count == 0
                ? "No party is kept in a foreign currency."
                : toPost.Count == 0 && blocked <= 0
                    ? "Nothing to post: every balance already agrees at the closing rate (or has no rate)."
                    : toPost.Count == 0
                        ? $"Nothing to post: already revalued as on {date:dd-MM-yyyy} or later. Undo that revaluation to revalue again."
                        : $"{toPost.Count} part{(toPost.Count == 1 ? "y" : "ies")} to adjust; net "
                          + $"{(net >= 0 ? "gain" : "loss")} {Math.Abs(net):N2}, posted as one journal dated "
                          + $"{date:dd-MM-yyyy} against \"Exchange Gain or Loss\".";
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        finally { IsBusy = false; }
    }

    /// <summary>Posts the previewed revaluation as one journal, then reloads the history.</summary>
    [RelayCommand]
    private async Task PostRevaluationAsync()
    {
        // Guards against posting without a current preview, for example after the date changed or
        // after a post already cleared it.
        if (!CanPostReval || RevalPreview.Count == 0)
        {
            MessageBox2.GetService().Alert("Preview the revaluation first.", Title);
            return;
        }
        if (!await FinanceTools.ConfirmAsync(
                $"Post the revaluation as on {_previewedOn:dd-MM-yyyy}?", Title))
        {
            return;
        }
        IsBusy = true;
        try
        {
            // Posts the rows as previewed, for the previewed date. An empty journal number means
            // nothing was posted.
            string jvno = await PelbeVanForex.PostRevaluationAsync(
                _previewedOn, RevalPreview.ToList(), new DesktopNumberSource());

            // The preview is cleared and posting turned off, so the same preview cannot be posted
            // twice.
            RevalPreview.Clear();
            RevalCards.Clear();
            HasRevalPreview = false;
            CanPostReval = false;
            RevalText = jvno == "" ? "Nothing needed posting." : "Posted journal " + jvno + ".";

            // Reload the history so the new journal appears.
            await LoadRevaluationsAsync();
            if (jvno != "")
                MessageBox2.GetService().ShowS("Revaluation posted as journal " + jvno + ".", Title, 4);
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
        finally { IsBusy = false; }
    }

    /// <summary>Every revaluation already posted, for the history grid under the preview.</summary>
    private async Task LoadRevaluationsAsync()
    {
        try
        {
            // Every posted run, which the history grid lists and UndoRevaluationAsync acts on.
            var runs = await PelbeVanForex.RevaluationsAsync();
            Revaluations.Clear();
            foreach (var r in runs) Revaluations.Add(r);
            HasRevaluations = Revaluations.Count > 0;
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    [RelayCommand]
    private async Task UndoRevaluationAsync(RevalRun run)
    {
        if (run == null) return;
        if (!await FinanceTools.ConfirmAsync(
                $"Undo the revaluation {run.Jvno} of {run.On:dd-MM-yyyy}? Its journal is removed.", Title))
        {
            return;
        }
        try
        {
            // The run is undone by its journal number. Only the history is reloaded, and any
            // preview on screen is left as it was.
            await PelbeVanForex.UndoRevaluationAsync(run.Jvno);
            await LoadRevaluationsAsync();
        }
        catch (Exception ex) { FinanceTools.Report(ex, Title); }
    }

    [RelayCommand]
    private async Task ReloadAsync()
    {
        // Runs the whole startup sequence again, including a fresh fetch of the home currency.
        await InitAsync();
    }
}
