/*
 * Holds one post-production line: its quality-check status, its quantities, and the packs that
 * split the approved quantity across locations. The status decides which quantities count.
 * EffectiveQty and DamageQty come from TotalQty and ApprovedQty, and RemainingQty is EffectiveQty
 * minus the sum of the pack quantities. The line listens to pack collection and pack property
 * events so that the packed and remaining totals and the master print flag stay current.
 * PrintBarcode and the per-pack Print flags update each other, and _syncingPrint stops each side
 * from re-entering the other.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;

namespace ZendeRix.VM.Stock
{
    public partial class PostProductionLineVM : ObservableObject
    {
        /// <summary>
        /// Blank input becomes Not Verified, and "Not Approved" in any letter case becomes
        /// Rejected. Any other string is returned unchanged, so unknown values pass through as they
        /// are.
        /// </summary>
        public static string NormalizeStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return StatusNotVerified;

            if (string.Equals(status, "Not Approved", StringComparison.OrdinalIgnoreCase))
                return StatusRejected;

            return status;
        }

        public static bool IsApprovedStatus(string status)
            => string.Equals(status, StatusApproved, StringComparison.OrdinalIgnoreCase);

        public static bool IsPartialStatus(string status)
            => string.Equals(status, StatusPartial, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only Approved and Partially Approved post stock; Not Verified and Rejected do not.
        /// </summary>
        public static bool ShouldPostStock(string status)
            => IsApprovedStatus(status) || IsPartialStatus(status);

        public const string StatusNotVerified = "Not Verified";
        public const string StatusApproved = "Approved";
        public const string StatusPartial = "Partially Approved";
        public const string StatusRejected = "Rejected";

        public string Idx { get; set; } = string.Empty;
        public string Uid { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// The derived flags and quantities are computed on read rather than stored, so a status
        /// change must raise a notification for each of them.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(IsApproved), nameof(IsPartial), nameof(ShowPackFields), nameof(ShowPartialFields),
            nameof(EffectiveQty), nameof(DamageQty), nameof(RemainingQty))]
        private string _qualityCheckStatus = StatusNotVerified;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EffectiveQty), nameof(DamageQty), nameof(RemainingQty))]
        private double _totalQty;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(EffectiveQty), nameof(DamageQty), nameof(RemainingQty))]
        private double _approvedQty;

        [ObservableProperty]
        private string _reason = string.Empty;

        public ObservableCollection<PostProductionPackModel> Packs { get; } = new();

        [ObservableProperty]
        private double _newPackQty;

        [ObservableProperty]
        private string _newPackLocationId = string.Empty;

        [ObservableProperty]
        private bool _newPackPrint;

        [ObservableProperty]
        private bool _printBarcode;

        /// <summary>
        /// This flag is set while either side of the print sync is writing, so the change it causes
        /// on the other side returns early instead of looping.
        /// </summary>
        private bool _syncingPrint;

        public PostProductionLineVM(PostProductionVM owner)
        {
            Owner = owner;
            // The handler is attached before any pack exists, so every pack added later gets its
            // PropertyChanged hook through OnPacksChanged.
            Packs.CollectionChanged += OnPacksChanged;
        }

        public PostProductionVM Owner { get; }
        public bool IsByProduct { get; set; }

        public string KindLabel => IsByProduct ? "By-product" : "Finished item";

        public bool IsApproved => IsApprovedStatus(QualityCheckStatus);
        public bool IsPartial => IsPartialStatus(QualityCheckStatus);
        /// <summary>
        /// With no owner, pack fields show whenever the line is approved or partial.
        /// </summary>
        public bool ShowPackFields => (IsApproved || IsPartial) && (Owner?.ShowQtySplit ?? true);
        public bool ShowPartialFields => IsPartial;
        public bool PostsStock => ShouldPostStock(QualityCheckStatus);
        /// <summary>
        /// Example: with TotalQty 10 and ApprovedQty 7, Approved gives 10, Partial gives 7, and any
        /// other status gives 0.
        /// </summary>
        public double EffectiveQty => IsApproved ? TotalQty : IsPartial ? ApprovedQty : 0;

        public double DamageQty
        {
            get
            {
                // Example: total 10 with 7 approved gives 3. A negative approved value counts as
                // 0, which gives 10, and approving more than the total clamps the damage to 0.
                if (IsPartial)
                    return Math.Round(Math.Max(0, TotalQty - Math.Max(0, ApprovedQty)), 4);

                if (string.Equals(QualityCheckStatus, StatusRejected, StringComparison.OrdinalIgnoreCase))
                    return Math.Round(Math.Max(0, TotalQty), 4);

                return 0;
            }
        }

        public double PackedQty => Packs.Sum(p => p.Qty);

        /// <summary>
        /// Example: effective 7 with packs of 3 and 2.5 leaves 1.5. Packing more than the effective
        /// quantity clamps the result to 0.
        /// </summary>
        public double RemainingQty => Math.Round(Math.Max(0, EffectiveQty - PackedQty), 4);

        /// <summary>
        /// Each read of this property builds a new RelayCommand.
        /// </summary>
        public ICommand AddPackCommand => new RelayCommand(_ => AddPack(), null);

        public ICommand RemovePackCommand => new RelayCommand(p => RemovePack(p as PostProductionPackModel), null);

        private void OnPacksChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems != null)
                foreach (PostProductionPackModel pack in e.NewItems)
                    pack.PropertyChanged += OnPackPropertyChanged;

            if (e.OldItems != null)
                foreach (PostProductionPackModel pack in e.OldItems)
                    pack.PropertyChanged -= OnPackPropertyChanged;

            // Any add or remove changes both the packed total and the all-packs-print state.
            RefreshQty();
            SyncMasterPrint();
        }

        private void OnPackPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(PostProductionPackModel.Qty))
                RefreshQty();

            if (e.PropertyName == nameof(PostProductionPackModel.Print))
                SyncMasterPrint();
        }

        private void RefreshQty()
        {
            OnPropertyChanged(nameof(PackedQty));
            OnPropertyChanged(nameof(RemainingQty));
        }

        /// <summary>
        /// The master flag is true only when there is at least one pack and every pack prints. An
        /// empty list gives false.
        /// </summary>
        private void SyncMasterPrint()
        {
            if (_syncingPrint)
                return;

            _syncingPrint = true;
            PrintBarcode = Packs.Count > 0 && Packs.All(p => p.Print);
            _syncingPrint = false;
        }

        /// <summary>
        /// Only switching the master flag on spreads to the packs. Switching it off leaves each
        /// pack's flag as it is. Each pack.Print write below calls SyncMasterPrint, which returns
        /// at once because the guard is set.
        /// </summary>
        partial void OnPrintBarcodeChanged(bool value)
        {
            if (_syncingPrint || !value)
                return;

            _syncingPrint = true;
            NewPackPrint = true;
            foreach (var pack in Packs)
                pack.Print = true;
            _syncingPrint = false;
        }

        /// <summary>
        /// A new pack is refused when pack fields are hidden, when its quantity is zero or less, or
        /// when it exceeds RemainingQty. For example, with 1.5 remaining, a pack of 2 is refused.
        /// </summary>
        private void AddPack()
        {
            if (!ShowPackFields)
                return;

            if (NewPackQty <= 0)
            {
                MessageBox2.GetService()
                    .Alert($"Enter a valid pack qty for {Name}", "", Constants.MessageType.Notification);
                return;
            }

            if (NewPackQty > RemainingQty)
            {
                MessageBox2.GetService()
                    .Alert($"Pack qty cannot exceed remaining {RemainingQty} on {Name}", "", Constants.MessageType.Notification);
                return;
            }

            // The location id is normalized before it is stored, but the name is resolved from the
            // raw id. A new pack prints if either the master flag or the new-pack flag is set.
            Packs.Add(new PostProductionPackModel
            {
                Qty = NewPackQty,
                LocationId = productionMore.NormalizeLocationId(NewPackLocationId),
                LocationName = Owner!.ResolveLocationName(NewPackLocationId),
                Print = PrintBarcode || NewPackPrint
            });

            // Only the quantity is reset; the chosen location and print flag carry over to the
            // next pack.
            NewPackQty = 0;
        }

        private void RemovePack(PostProductionPackModel? pack)
        {
            if (pack != null)
                Packs.Remove(pack);
        }

        /// <summary>
        /// The checks run in order, and the first failure's message is returned. Null means the
        /// line is valid.
        /// </summary>
        public string? Validate()
        {
            if (Owner!.ShowQualityCheck && string.IsNullOrWhiteSpace(QualityCheckStatus))
                return $"Select quality status for {Name}";

            if (IsPartial)
            {
                if (ApprovedQty <= 0)
                    return $"Enter approved qty for {Name}";

                if (ApprovedQty > TotalQty)
                    return $"Approved qty cannot exceed {TotalQty} on {Name}";

                if (string.IsNullOrWhiteSpace(Reason))
                    return $"Enter a reason for partial approval of {Name}";
            }

            // When splitting is on, the packs must use up the whole effective quantity. Any
            // remainder above zero fails.
            if (ShowPackFields && Owner.ShowQtySplit)
            {
                if (Packs.Count == 0)
                    return $"Add at least one pack for {Name}";

                if (RemainingQty > 0)
                    return $"Remaining pack qty is {RemainingQty} on {Name}";
            }

            return null;
        }

        public void LoadPacks(IEnumerable<PostProductionPackModel>? source)
        {
            // The existing packs are replaced by copies of the source. A null source only clears
            // the list.
            Packs.Clear();

            foreach (var pack in source ?? Enumerable.Empty<PostProductionPackModel>())
            {
                // Packs with zero or negative quantity are dropped when loaded.
                if (pack.Qty <= 0)
                    continue;

                Packs.Add(new PostProductionPackModel
                {
                    Qty = pack.Qty,
                    LocationId = productionMore.NormalizeLocationId(pack.LocationId),
                    LocationName = string.IsNullOrWhiteSpace(pack.LocationName)
                        ? Owner!.ResolveLocationName(pack.LocationId)
                        : pack.LocationName,
                    Print = pack.Print
                });
            }
        }

        /// <summary>
        /// The options are listed in this fixed order.
        /// </summary>
        public static IList<string> QualityOptions { get; } = new List<string>
        {
            StatusNotVerified,
            StatusApproved,
            StatusPartial,
            StatusRejected
        };
    }
}
