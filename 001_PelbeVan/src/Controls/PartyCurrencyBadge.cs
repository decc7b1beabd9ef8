using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ZendeRix.Models.SalesModel;
using ZendeRix.cs;

namespace PelbeVan.Controls
{
    /// <summary>
    /// Shows what a party is priced in, right in the document it appears on — so operators
    /// never have to go and look up a party's currency.
    /// Lookups are debounced and ticket-guarded against late responses, and a payment whose
    /// conversion comes from the document itself is never touched.
    ///
    /// The badge is deliberately quiet — a small tinted chip — because most parties trade in
    /// the home currency. When a party does have a foreign currency the operator must be able
    /// to see it; otherwise a foreign-currency amount is entered as if it were home-currency.
    /// </summary>
    public sealed class PartyCurrencyBadge : Border
    {
        public static readonly DependencyProperty PartyIdProperty =
            Register(nameof(PartyId), typeof(string), null);

        public static readonly DependencyProperty AmountProperty =
            Register(nameof(Amount), typeof(double), 0d);

        /// <summary>Optional. The document's date — a document expressed in a foreign currency is
        /// converted at the rate of that date, so past bills re-display at their own rate.</summary>
        public static readonly DependencyProperty DateProperty =
            Register(nameof(Date), typeof(DateTime?), null);

        /// <summary>Optional. The document id/number, so a rate already entered on this very bill is
        /// picked up rather than looked up again.</summary>
        public static readonly DependencyProperty DocRefProperty =
            Register(nameof(DocRef), typeof(string), null);

        /// <summary>
        /// The payment model (InvPaymentModel). When given, the badge applies the party's currency
        /// to it (ApplyPartyCurrency / ClearPartyCurrency) and refreshes whenever its rate changes.
        /// </summary>
        public static readonly DependencyProperty PaymentProperty =
            DependencyProperty.Register(nameof(Payment), typeof(object), typeof(PartyCurrencyBadge),
                new PropertyMetadata(null, (d, e) =>
                {
                    var me = (PartyCurrencyBadge)d;
                    me._appliedParty = null;            // force a fresh apply
                    // Unhook the old payment so its rate edits no longer refresh this badge.
                    if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldP)
                        oldP.PropertyChanged -= me.OnPaymentChanged;
                    if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newP)
                        newP.PropertyChanged += me.OnPaymentChanged;
                    me.Schedule();
                }));

        /// <summary>Let the amount wrap onto further lines, centred — for a badge in a narrow cell,
        /// where a single-line chip would widen the column. The default is a single trimmed line.</summary>
        public static readonly DependencyProperty WrapProperty =
            DependencyProperty.Register(nameof(Wrap), typeof(bool), typeof(PartyCurrencyBadge),
                new PropertyMetadata(false, (d, e) =>
                {
                    var b = (PartyCurrencyBadge)d;
                    b._text.TextWrapping = (bool)e.NewValue ? TextWrapping.Wrap : TextWrapping.NoWrap;
                    b._text.TextAlignment = (bool)e.NewValue ? TextAlignment.Center : TextAlignment.Left;
                    b._text.TextTrimming = (bool)e.NewValue ? TextTrimming.None : TextTrimming.CharacterEllipsis;
                }));
        public bool Wrap { get => (bool)GetValue(WrapProperty); set => SetValue(WrapProperty, value); }

        public static readonly DependencyProperty LabelProperty =
            Register(nameof(Label), typeof(string), null);

        public string     PartyId { get => (string)GetValue(PartyIdProperty);     set => SetValue(PartyIdProperty, value); }
        public double     Amount  { get => (double)GetValue(AmountProperty);      set => SetValue(AmountProperty, value); }
        public DateTime?  Date    { get => (DateTime?)GetValue(DateProperty);     set => SetValue(DateProperty, value); }
        public string     DocRef  { get => (string)GetValue(DocRefProperty);      set => SetValue(DocRefProperty, value); }
        public object     Payment { get => GetValue(PaymentProperty);             set => SetValue(PaymentProperty, value); }
        public string     Label   { get => (string)GetValue(LabelProperty);       set => SetValue(LabelProperty, value); }

        /// <summary>
        /// Every property registered here schedules a new lookup when it changes. Payment and Wrap
        /// have their own callbacks instead.
        /// </summary>
        static DependencyProperty Register(string name, Type type, object def) =>
            DependencyProperty.Register(name, type, typeof(PartyCurrencyBadge),
                new PropertyMetadata(def, (d, _) => ((PartyCurrencyBadge)d).Schedule()));

        readonly DispatcherTimer _debounce;
        readonly TextBlock _text = new TextBlock
        {
            FontSize = 12,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };

        // Token of the latest lookup — so a late response from a party the
        // operator has since left cannot repaint over the current party.
        int    _ticket;
        // Party whose conversion we've applied to the payment — to not re-apply per tick.
        string _appliedParty;

        public PartyCurrencyBadge()
        {
            CornerRadius = new CornerRadius(6);
            Padding = new Thickness(8, 2, 8, 2);
            Margin = new Thickness(0, 2, 0, 2);
            HorizontalAlignment = HorizontalAlignment.Left;
            // Alpha 38 of 255 gives roughly a 15% tint.
            Background = new SolidColorBrush(Color.FromArgb(38, 47, 111, 222));
            _text.Foreground = new SolidColorBrush(Color.FromRgb(0x5B, 0x8F, 0xF0));
            Child = _text;
            Visibility = Visibility.Collapsed;            // home currency → say nothing at all
            ToolTipService.SetInitialShowDelay(this, 200);

            _debounce = new DispatcherTimer(DispatcherPriority.Background)
                { Interval = TimeSpan.FromMilliseconds(250) };
            // Stopping inside the tick means each burst of changes causes one refresh. Schedule
            // restarts the timer, so it fires 250 ms after the last change.
            _debounce.Tick += async (_, _) => { _debounce.Stop(); await RefreshAsync(); };

            Loaded += (_, _) => Schedule();               // catches parties set before the row materialises
        }

        /// <summary>When the bound payment's rate/currency changes (the operator edited the exchange
        /// rate, or the rate loaded), refresh the shown equivalent.</summary>
        void OnPaymentChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(InvPaymentModel.ConvRate) || e.PropertyName == "Conv")
                Schedule();
        }

        void Schedule()
        {
            if (!IsLoaded) return;                        // wait until loaded — Loaded schedules again
            _debounce.Stop();
            _debounce.Start();
        }

        /// <summary>
        /// Applies the party's currency to the bound payment once per party. The key is recorded
        /// before applying, so a failed apply is not retried for the same party until Payment is
        /// replaced.
        /// </summary>
        void ApplyToPayment(string party, PelbeVanForex.PartyQuote q)
        {
            if (Payment is not InvPaymentModel p) return;
            if (p.ConvFromDocument) return;               // recomputed from the bill — never via the party's currency
            var key = (party ?? "").Trim();
            if (key == _appliedParty) return;
            _appliedParty = key;
            try
            {
                bool foreign = q != null && q.Rate > 0;   // foreign only when we actually have a rate
                if (foreign) p.ApplyPartyCurrency(q.Currency, q.Rate, q.RateSet);
                else p.ClearPartyCurrency();
            }
            catch { }
        }

        /// <summary>
        /// Looks up the party's quote, updates the payment, then repaints the chip. A failed lookup
        /// counts as no quote, so the payment's party currency is cleared and the chip hidden.
        /// </summary>
        async Task RefreshAsync()
        {
            // Taken before the await. Any later refresh bumps _ticket, so only the newest result
            // is used.
            var ticket = ++_ticket;

            // Read before the await so the amount shown belongs to the party that was looked up.
            var party  = PartyId;
            var amount = Amount;
            // Without a date today's rate is used, and the time part is dropped.
            var date   = (Date ?? DateTime.Today).Date;

            PelbeVanForex.PartyQuote q;
            try   { q = await PelbeVanForex.PartyQuoteAsync(party, date, DocRef, ""); }
            catch { q = null; }

            if (ticket != _ticket) return;                // the operator moved on

            // Runs before the visibility checks, so a null or rate-less quote still clears the
            // payment's party currency.
            ApplyToPayment(party, q);

            if (q is null)
            {
                Visibility = Visibility.Collapsed;
                return;
            }

            var lbl = string.IsNullOrWhiteSpace(Label) ? "" : Label.Trim() + " ";

            // The currency is known but cannot be converted. The chip still shows so the operator
            // sees that the party is foreign.
            if (q.Rate <= 0)
            {
                _text.Text = $"{lbl}{q.Currency} party · no {q.Currency} rate entered";
                ToolTip = $"This party is kept in {q.Currency}. Enter a rate under Finance ▸ Multi-Currency ▸ Exchange rates to see amounts in {q.Currency}.";
            }
            else
            {
                // The equivalent uses the rate the PAYMENT is actually converted at when it is in the
                // party's currency (1/ConvRate), so the payment and this badge cannot disagree.
                // Falls back to the party's rate.
                double rate = q.Rate;
                bool billRate = false;
                // Example: a ConvRate of 0.8 in the party's currency gives rate 1.25. It is tagged
                // as the bill's rate only when it differs from the party rate by more than 1e-6.
                if (Payment is InvPaymentModel bp && bp.HasCurrencyConvert
                    && bp.ConvRate > 0 && string.Equals(bp.ConvCurrency, q.Currency, StringComparison.OrdinalIgnoreCase))
                { rate = Math.Round(1.0 / bp.ConvRate, 6); billRate = Math.Abs(rate - q.Rate) > 1e-6; }

                // Example: amount −250 at rate 1.25 shows −200.00. The sign is added separately
                // because the division uses the absolute value.
                var homeAmount = rate > 0 ? Math.Round(Math.Abs(amount) / rate, 2) : 0d;
                var sign = amount < 0 ? "−" : "";
                // Source tag precedence: the bill's rate, then a rate set on the document, then
                // the rate's date as "dd MMM", otherwise no tag.
                var src = !billRate ? (q.RateSet ? "set on this document" : (q.RateDate is { } rd ? rd.ToString("dd MMM") : ""))
                                    : "rate on this bill";
                var srcTag = src == "" ? "" : $" ({src})";

                // The rate shows 2 to 4 decimals, e.g. 1.25 as "1.25" and 1.23456 as "1.2346".
                _text.Text = $"{lbl}{q.Currency} {sign}{q.Symbol}{homeAmount:N2}  ·  1 {q.Currency} = {rate:0.00##} {q.Home}" + srcTag;
                ToolTip = $"This party is kept in {q.Currency} (Finance ▸ Multi-Currency ▸ Parties). " +
                          $"The amount is converted at the rate of the document date, or at the rate set on the document. " +
                          $"The books stay in {q.Home}.";
            }

            Visibility = Visibility.Visible;
        }
    }
}
