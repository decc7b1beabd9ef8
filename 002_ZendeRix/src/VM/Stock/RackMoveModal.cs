using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using ZendeRix.Helper;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;

namespace ZendeRix.VM.Stock
{
    /// <summary>
    /// One place node shown in the rack modal's tree. Mirrors a
    /// `LocationTreeNode`; the "All" row is represented by a node whose
    /// `Node` is null (its `Key` is "*"), and the main stock root has key "".
    /// </summary>
    public partial class RackPlace : ObservableObject
    {
        public RackPlace(LocationTreeNode node, string name)
        {
            Node = node;
            Name = name;
        }

        /// <summary>The backing tree node, or null for the synthetic "All" row.</summary>
        public LocationTreeNode Node { get; }

        public RackPlace Parent { get; init; }

        public ObservableCollection<RackPlace> Children { get; } = new();

        public string Name { get; }

        public string Kind => Node?.Kind ?? "";

        public bool IsAll => Node == null;

        public bool IsRoot => Parent == null;

        /// <summary>
        /// Selection key: "" for main stock, "*" for all racks, else "LC_##".
        /// </summary>
        public string Key => Node is { IsMainStock: false } ? "LC_" + Node.Id : (Node == null ? "*" : "");

        public string Path => Node?.Path ?? Name;

        /// <summary>The count the node is currently asked to show: its full
        /// subtree count when ShowTotal is on (the "All" row always shows the
        /// total), otherwise what sits directly on it.</summary>
        public string Badge
        {
            get
            {
                // The "All" row ignores ShowTotal, because it has no own lines of its own.
                int n = ShowTotal || IsAll ? TotalCount : OwnCount;
                // Zero shows as a blank badge rather than "0".
                return n > 0 ? n.ToString(CultureInfo.CurrentCulture) : "";
            }
        }

        /// <summary>Lines sitting directly on this place.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Badge))]
        private int _ownCount;

        /// <summary>Lines on this place plus every place nested under it.</summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Badge))]
        private int _totalCount;

        [ObservableProperty]
        private bool _isVisible = true;

        [ObservableProperty]
        private bool _isExpanded;

        [ObservableProperty]
        private bool _isSelected;

        [ObservableProperty]
        private bool _isDropTarget;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(Badge))]
        private bool _showTotal = true;
    }

    /// <summary>
    /// One row of the source pane: the underlying pooled <see cref="cs.PelbeVanRackMove.StockLine"/>
    /// plus the display and move-list state the rack modal needs. Checkbox,
    /// remaining stock and move qty are observable so toggling a row or typing
    /// in a box refreshes the summary without rebuilding the whole list.
    /// </summary>
    public partial class RackLine : ObservableObject
    {
        [ObservableProperty]
        private bool _isChecked;

        [ObservableProperty]
        private double _stock;

        [ObservableProperty]
        private double _moveQty;

        public RackLine(cs.PelbeVanRackMove.StockLine source, string placePath, string variantName, string searchCaps, string partNo = "")
        {
            Source = source;
            PlacePath = placePath;
            VariantName = variantName;
            SearchCaps = searchCaps;
            // A null part number is stored as "" so the Length checks in Details and the matchers
            // are always valid.
            PartNo = partNo ?? "";
            _stock = source.Qty;
            // A new line starts with MoveQty pinned to the full stock, so SetStock keeps it
            // following re-reads until the user changes it.
            _moveQty = source.Qty;
        }

        public cs.PelbeVanRackMove.StockLine Source { get; private set; }

        public string ItemId => Source.ItemId;

        public string ItemName => Source.ItemName;

        public string BatchNo => Source.BatchNo;

        public string LocKey => Source.LocKey;

        public string Unit => Source.Unit;

        /// <summary>Resolved breadcrumb like "Main Stock / Rack 1 / R1".</summary>
        public string PlacePath { get; }

        /// <summary>Variant label, or "" when the line is base stock.</summary>
        public string VariantName { get; }

        /// <summary>Precomputed, already-uppercased-with-spaces-stripped haystack
        /// of searchable fields, checked last by the incremental search.</summary>
        public string SearchCaps { get; }

        /// <summary>The item's MPN (part number), or "" when none — shown in
        /// the row details and included in the search.</summary>
        public string PartNo { get; }

        /// <summary>Distinct per (item, variant, batch, place).</summary>
        public string Key => $"{ItemId}|{Source.VariantId}|{BatchNo}|{LocKey}";

        /// <summary>"#123 · part · variant · batch · category" — the row's sub-line.</summary>
        public string Details
        {
            get
            {
                // Empty fields are left out, so no empty segments or doubled separators appear.
                var parts = new List<string> { "#" + ItemId };
                if (PartNo.Length > 0) parts.Add("Part " + PartNo);
                if (VariantName.Length > 0) parts.Add(VariantName);
                if (BatchNo.Length > 0) parts.Add("Batch " + BatchNo);
                if (Source.Category.Length > 0) parts.Add(Source.Category);
                return string.Join(" · ", parts);
            }
        }

        /// <summary>Refresh from a re-read.
        /// A MoveQty that was pinned to the old stock re-pins to the new one.</summary>
        internal void SetStock(double qty)
        {
            qty = Math.Round(qty, 4);
            // Must be read before Stock changes: a MoveQty equal to the old stock (within 0.0001)
            // follows the new stock. For example, stock 5 and move 5 re-read as 3 gives move 3,
            // while move 2 re-read as 8 stays 2.
            bool wasPinned = Math.Abs(MoveQty - Stock) < 0.0001;
            Source = Source with { Qty = qty };
            Stock = qty;
            // A move larger than the new stock is always clamped down to it, whether pinned or
            // not.
            if (wasPinned || MoveQty > qty)
                MoveQty = qty;
        }

        /// <summary>Whitespace/case-insensitive substring match against the
        /// line's fields and the precomputed haystack.</summary>
        internal bool Matches(string text)
        {
            // An empty search text strips to "", which every Contains accepts, so every line
            // matches.
            string t = text.Replace(" ", "").ToUpperInvariant();
            if (ItemName.Replace(" ", "").ToUpperInvariant().Contains(t)) return true;
            if (ItemId.Replace(" ", "").ToUpperInvariant().Contains(t)) return true;
            if (PartNo.Length > 0 && PartNo.Replace(" ", "").ToUpperInvariant().Contains(t)) return true;
            // Batch numbers match only as the whole trimmed text, case-insensitively, never as a
            // substring or with inner spaces removed.
            if (BatchNo.Equals(text.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            if (VariantName.Replace(" ", "").ToUpperInvariant().Contains(t)) return true;
            return SearchCaps.Contains(t, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whole-field equality match, for the criteria-list "check":
        /// ItemID, part number, serial number, variant BarCode. Unlike
        /// <see cref="Matches"/>, no substring matching — otherwise an item
        /// ID like 66 would also hit 366, 661, 6600.
        /// </summary>
        internal bool MatchesExactCode(string text)
        {
            string t = text.Trim();
            // Only the code part of the variant id is compared.
            string vcode = cs.PelbeVanRackMove.SplitVariant(Source.VariantId).code;
            if (ItemId.Equals(t, StringComparison.OrdinalIgnoreCase)) return true;
            // Empty fields are skipped so that blank text cannot match a line with no part number,
            // batch or variant code.
            if (PartNo.Length > 0 && PartNo.Equals(t, StringComparison.OrdinalIgnoreCase)) return true;
            if (BatchNo.Length > 0 && BatchNo.Equals(t, StringComparison.OrdinalIgnoreCase)) return true;
            return vcode.Length > 0 && vcode.Equals(t, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// A destination row in the popup: a place plus whether it was picked from
    /// the recent-destinations list rather than the tree.
    /// </summary>
    public sealed class DestOption
    {
        public DestOption(RackPlace place, bool isRecent)
        {
            Place = place;
            IsRecent = isRecent;
        }

        public RackPlace Place { get; }

        public bool IsRecent { get; }

        public string Name => Place.Name;

        public string Kind => Place.Kind;

        /// <summary>Parent path for the recent row's lighter second line; "" for roots.</summary>
        public string Where => Place.Parent is { } p && !(p.Node?.IsMainStock ?? false) ? p.Path : "";

        public bool HasWhere => Where.Length > 0;

        public string Badge => Place.OwnCount == 0 ? "empty" : Place.OwnCount == 1 ? "1 item" : Place.OwnCount + " items";
    }

    /// <summary>Natural string ordering ("Rack 2" before "Rack 10");
    /// non-digit characters compare case-insensitively.</summary>
    public sealed class NaturalComparer : IComparer<string>
    {
        public static readonly NaturalComparer Instance = new();

        public int Compare(string a, string b)
        {
            a ??= "";
            b ??= "";
            int i = 0, j = 0;
            while (i < a.Length && j < b.Length)
            {
                if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
                {
                    int ia = i, jb = j;
                    while (i < a.Length && char.IsDigit(a[i])) i++;
                    while (j < b.Length && char.IsDigit(b[j])) j++;
                    // Leading zeros are trimmed and the runs compared by length first, then
                    // ordinally, so digit runs of any length never overflow. For example, "10"
                    // beats "9" on length, and "007" ties with "7".
                    string na = a[ia..i].TrimStart('0'), nb = b[jb..j].TrimStart('0');
                    // A run of only zeros trims to "", which ranks below every nonzero run.
                    int cmp = na.Length.Equals(nb.Length) ? string.CompareOrdinal(na, nb) : na.Length.CompareTo(nb.Length);
                    if (cmp != 0) return cmp;
                }
                else
                {
                    int cmp = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                    if (cmp != 0) return cmp;
                    i++; j++;
                }
            }
            // After a shared prefix, the string with less left over sorts first, so "Rack" comes
            // before "Rack 1". Strings differing only in leading zeros compare equal.
            return (a.Length - i).CompareTo(b.Length - j);
        }
    }

    /// <summary>
    /// One row of an item's rental history: a `porc = Rental` sale line.
    /// On hire while <see cref="Returned"/> is false; the returned state comes
    /// from a `RentalReturned` tag inside the line's `moredetails` JSON.
    /// Rental qty is the full billed qty.
    /// </summary>
    public sealed class RentalStatementRow
    {
        public long Id { get; init; }

        public string InvoiceNo { get; init; } = "";

        public string Date { get; init; } = "";

        public string CustomerName { get; init; } = "";

        public double Qty { get; init; }

        public string RentStart { get; init; } = "";

        public string RentEnd { get; init; } = "";

        public bool Returned { get; init; }

        public string ReturnDate { get; init; } = "";

        public double LineTotal { get; init; }

        public string StatusText => Returned ? "Returned" : "On Hire";
    }

    /// <summary>
    /// Statement view model: item header plus its rental history, with
    /// available stock, quantity on hire, balance and returned totals.
    /// </summary>
    public sealed class RentalItemStatementVM
    {
        public string Uid { get; private set; } = "";
        public string Name { get; private set; } = "";
        public ObservableCollection<RentalStatementRow> Rows { get; } = new();
        public double StockIn { get; private set; }
        public double StockOut { get; private set; }
        public double Balance { get; private set; }
        public double TimesRented { get; private set; }
        public double Returned { get; private set; }

        /// <summary>Loads the item + rental history.
        /// Returns null when the uid doesn't exist.</summary>
        public static async System.Threading.Tasks.Task<RentalItemStatementVM> LoadAsync(string uid)
        {
            // A blank uid returns null without querying; otherwise the uid is trimmed, so padded
            // input still matches.
            if (string.IsNullOrWhiteSpace(uid)) return null;
            uid = uid.Trim();
            string name = null;
            // Only the first row is needed. A null name means the uid is unknown and the method
            // returns null.
            await foreach (var n in PelbeVanDb.MySQLStreamAsync(
                "SELECT `Name` FROM `items` WHERE `UID`=@uid LIMIT 1;",
                r => PelbeVanDb.SafeStr(r, "Name"), parameters: new() { ["@uid"] = uid }))
            {
                name = n;
                break;
            }
            if (name == null) return null;

            var vm = new RentalItemStatementVM { Uid = uid, Name = name };
            string from = "FROM `sales_items` s WHERE s.`ItemID` = @uid "
                + "AND s.`BillStatus` != 'Disable' AND s.`invoicetype` != 'Return' "
                + "AND JSON_VALID(s.`moredetails`) AND COALESCE(s.`moredetails`->>'$.porc','') = 'Rental' "
                + "AND COALESCE(s.`refinvoice`,'') NOT IN ('delete1','delete') AND COALESCE(s.`Ref`,'') NOT IN ('delete','delete1')"
                + PelbeVanBranchScope.And("s.`outlet_id`") + " ";
            // Qty is multiplied by Bundle so the totals are in base units. The SUM query below
            // uses the same product.
            string sql = "SELECT s.`id` AS Id, s.`InvoiceNo`, s.`Date`, s.`CosName`, s.`Qty` * s.`Bundle` AS Qty, "
                + "s.`GTotal`, "
                + "COALESCE(s.`moredetails`->>'$.rent_start','') AS RentStart, "
                + "COALESCE(s.`moredetails`->>'$.rent_end','') AS RentEnd, "
                + "COALESCE(s.`moredetails`->>'$.RentalReturned','false') AS Returned, "
                + "COALESCE(s.`moredetails`->>'$.RentalReturnDate','') AS ReturnDate "
                + from + "ORDER BY s.`Date` DESC, s.`id` DESC LIMIT 1000;";
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, MapRow,
                parameters: new() { ["@uid"] = uid }))
                vm.Rows.Add(row);

            double outNow = 0, returned = 0;
            // Shares the same WHERE clause as the row query but has no LIMIT, so these totals can
            // exceed what the 1000 shown rows add up to.
            string sumSql = "SELECT COALESCE(SUM(CASE WHEN LOWER(COALESCE(s.`moredetails`->>'$.RentalReturned','false')) = 'true' THEN 0 ELSE s.`Qty` * s.`Bundle` END),0) AS OutQty, "
                + "COALESCE(SUM(CASE WHEN LOWER(COALESCE(s.`moredetails`->>'$.RentalReturned','false')) = 'true' THEN s.`Qty` * s.`Bundle` ELSE 0 END),0) AS RetQty "
                + from + ";";
            var sums = await PelbeVanDb.MySQLSelectTAsync(sumSql, r => new double[]
            {
                PelbeVanDb.SafeDouble(r, "OutQty"), PelbeVanDb.SafeDouble(r, "RetQty")
            }, parameters: new() { ["@uid"] = uid });
            // A single row carries both sums, with on-hire first and returned second.
            if (sums.Count > 0) { outNow = sums[0][0]; returned = sums[0][1]; }
            else
            {
                // Fallback totals come only from the loaded rows, which are capped at 1000.
                outNow = vm.Rows.Where(r => !r.Returned).Sum(r => r.Qty);
                returned = vm.Rows.Where(r => r.Returned).Sum(r => r.Qty);
            }

            var avs = await cs.PelbeVanItemHelper.GetLiveAvailableByUid(new[] { uid });
            double all = avs.TryGetValue(uid, out double av) ? av : 0;
            vm.StockIn = Math.Round(all, 3);
            vm.StockOut = Math.Round(outNow, 3);
            // Balance is live availability minus the quantity still on hire; it can go negative. A
            // uid with no availability entry counts as 0.
            vm.Balance = Math.Round(all - outNow, 3);
            // This is a quantity, not a count of rentals: on-hire qty plus returned qty.
            vm.TimesRented = Math.Round(outNow + returned, 3);
            vm.Returned = Math.Round(returned, 3);
            return vm;
        }

        private static RentalStatementRow MapRow(MySqlConnector.MySqlDataReader r) => new()
        {
            Id = Convert.ToInt64(r["Id"]),
            InvoiceNo = PelbeVanDb.SafeStr(r, "InvoiceNo"),
            Date = DateOnly(r, "Date"),
            CustomerName = PelbeVanDb.SafeStr(r, "CosName"),
            Qty = Math.Round(PelbeVanDb.SafeDouble(r, "Qty"), 3),
            RentStart = DatePart(PelbeVanDb.SafeStr(r, "RentStart")),
            RentEnd = DatePart(PelbeVanDb.SafeStr(r, "RentEnd")),
            Returned = PelbeVanDb.SafeStr(r, "Returned")
                           .Equals("true", StringComparison.OrdinalIgnoreCase),
            ReturnDate = DatePart(PelbeVanDb.SafeStr(r, "ReturnDate")),
            LineTotal = Math.Round(PelbeVanDb.SafeDouble(r, "GTotal"), 2),
        };

        private static string DateOnly(MySqlConnector.MySqlDataReader r, string col)
        {
            try
            {
                // A real DATETIME column is formatted directly; any read or cast failure falls
                // back to the text form.
                var v = r.GetValue(r.GetOrdinal(col));
                if (v is DateTime dt) return dt.ToString("yyyy-MM-dd");
            }
            catch { }
            return DatePart(PelbeVanDb.SafeStr(r, col));
        }

        /// <summary>
        /// Keeps the first 10 characters, so a "yyyy-MM-dd hh:mm:ss" value becomes its date part.
        /// Shorter strings, including "", are returned unchanged.
        /// </summary>
        private static string DatePart(string s) => s.Length >= 10 ? s[..10] : s;
    }
}
