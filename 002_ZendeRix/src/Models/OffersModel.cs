/*
 * Holds the data models for store offers and discounts, which are written to and read from JSON
 * with Newtonsoft, along with small display rows for applied and issued coupons. OfferModelMain
 * holds one offer's whole setup, whichever discount type it is, and raises change notifications so
 * bound UI can refresh. Its DiscountType setter is the hub: it re-raises every derived flag and
 * display value, and for Introductory offers it locks the registered-customer option and forces
 * the usage limit to 1. Item references are stored only as uid strings and looked up in
 * ItemsModel._itemList when read. ShouldSerialize methods keep empty collections out of the JSON,
 * [JsonIgnore] keeps runtime cart state out, and Dispose resets the instance to defaults so it can
 * be reused.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.ComponentModel;
using Newtonsoft.Json;
using System.Collections.ObjectModel;
using static ZendeRix.Models.ItemsModel;


namespace ZendeRix.Models
{
    public class OffersModel
    {
        /// <summary>
        /// Only uid is persisted. Items is looked up again on every read by scanning
        /// ItemsModel._itemList.ItemList for an entry whose uidx equals uid, so the cost grows with
        /// the catalogue size. If several entries share a uid, the first one wins.
        /// </summary>
        public class ItemsList
        {
            public string uid { get; set; }
            /// <summary>
            /// Not serialized, so a JSON round trip keeps only the uid. An empty or null uid, or a
            /// uid with no match, yields null.
            /// </summary>
            [JsonIgnore]
            public ItemsMain Items
            {
                get
                {
                    if (!String.IsNullOrEmpty(uid))
                    {
                        return ItemsModel._itemList.ItemList.FirstOrDefault(x => x.uidx == uid);
                    }
                    return null;
                }

            }
        }

        /// <summary>
        /// Lists a discount type for selection. DiscountCode is what OfferModelMain's Is* flags
        /// compare against, and HelperText is never written to JSON.
        /// </summary>
        public class DiscountTypesMd
        {
            public string DiscountType { get; set; }
            public Constants.DiscountTypes DiscountCode { get; set; }
            [JsonIgnore]
            public string HelperText { get; set; }
            public bool Status { get; set; }
        }

        public class DiscountApplicableMd
        {
            public string ApplicableOn { get; set; }
            public string ApplicableCode { get; set; }
        }

        /// <summary>
        /// One issued gift or department coupon. The string fields start empty rather than null, so
        /// code that reads them needs no null checks.
        /// </summary>
        public class GiftCouponMd
        {
            public string CouponCode { get; set; } = string.Empty;

            public string GiftCardId { get; set; } = string.Empty;

            [DefaultValue(false)]
            public bool IsRedeemed { get; set; }
            public DateTime? IssuedDate { get; set; }
            public DateTime? ExpiryDate { get; set; }

            /// <summary>Fixed coupon amount, or percentage value when <see cref="OfferAmountBy"/> is percent (e.g. 20 = 20% off).</summary>
            [DefaultValue(0)]
            public double LimitAmount { get; set; }

            /// <summary>Per-coupon rule direction: amount (off) or percent.</summary>
            [DefaultValue("amount")]
            public string OfferAmountBy { get; set; } = "amount";

            [DefaultValue(0)]
            public double TierAmount { get; set; }
        }

        /// <summary>
        /// One coupon applied to a cart. DisplayText drops the offer name when it is blank or
        /// whitespace, and N2 formats the amount in the current culture.
        /// </summary>
        public class AppliedCouponEntry
        {
            public string CouponCode { get; set; } = "";
            public string OfferName { get; set; } = "";
            public int OfferId { get; set; }
            public double DiscountAmount { get; set; }

            /// <summary>
            /// For example, coupon "ABC", offer "Dept", amount 12.5 gives "ABC — Dept (12.50)", and
            /// with a blank name it gives "ABC (12.50)".
            /// </summary>
            [JsonIgnore]
            public string DisplayText =>
                !string.IsNullOrWhiteSpace(OfferName)
                    ? $"{CouponCode} — {OfferName} ({DiscountAmount:N2})"
                    : $"{CouponCode} ({DiscountAmount:N2})";
        }

        /// <summary>Grid row for issued dept coupons.</summary>
        public class IssuedGroupCouponMd
        {
            public string OfferName { get; set; } = "";
            public string CouponCode { get; set; } = "";
            public int OfferId { get; set; }
            public double LimitAmount { get; set; }
            [DefaultValue("amount")]
            public string OfferAmountBy { get; set; } = "amount";
            public DateTime? IssuedDate { get; set; }
            public DateTime? ExpiryDate { get; set; }

            /// <summary>
            /// "percent" is matched case-insensitively. Any other value, including null, is shown
            /// as an amount. For example, 20 with "Percent" gives "20.00% off" and 20 with "amount"
            /// gives "20.00 off".
            /// </summary>
            [JsonIgnore]
            public string OfferAmountDisplay =>
                string.Equals(OfferAmountBy, "percent", StringComparison.OrdinalIgnoreCase)
                    ? $"{LimitAmount:N2}% off"
                    : $"{LimitAmount:N2} off";

            /// <summary>
            /// Same percent rule as OfferAmountDisplay, but without the trailing " off".
            /// </summary>
            [JsonIgnore]
            public string OfferAmountValueDisplay =>
                string.Equals(OfferAmountBy, "percent", StringComparison.OrdinalIgnoreCase)
                    ? $"{LimitAmount:N2}%"
                    : LimitAmount.ToString("N2");
        }

        /// <summary>Above issued-coupons grid when a customer has multiple dept coupon codes.</summary>
        public class IssuedGroupCouponSummaryLine
        {
            public string OfferName { get; set; } = "";
            public string AmountDisplay { get; set; } = "";
            public int Count { get; set; }
            public string CodesText { get; set; } = "";

            /// <summary>
            /// For example, Count 3, blank OfferName and AmountDisplay "20.00% off" give "Dept
            /// Coupon · 3 coupons issued · 20.00% off". Only a Count of exactly 1 uses the
            /// singular, so 0 reads "0 coupons issued".
            /// </summary>
            [JsonIgnore]
            public string TitleText
            {
                get
                {
                    var num = Count == 1 ? "1 coupon issued" : $"{Count} coupons issued";
                    var name = string.IsNullOrWhiteSpace(OfferName) ? "Dept Coupon" : OfferName;
                    return $"{name} · {num} · {AmountDisplay}";
                }
            }
        }

        /// <summary>
        /// Code defaults to "D", the same value CouponDurationType falls back to and the code
        /// ValidityToDisplay shows as days.
        /// </summary>
        public class DurationTypeMd
        {
            public string Name { get; set; } = "";
            public string Code { get; set; } = "D";
        }

        public class DiscountBuyXGetYMd
        {
            public string Name { get; set; }
            public string Code { get; set; }
        }

        /// <summary>
        /// One row of a tiered offer. DisplayDiscountValue uses only DiscountValue from these rows.
        /// </summary>
        public class TieredDiscount
        {
            public double Amount { get; set; }
            public double DiscountValue { get; set; }
            public string DiscountBy { get; set; }   // "amount" or "percent"
        }

        /// <summary>
        /// One quantity band of a tiered offer. For a tiered offer, DisplayDiscountValue takes the
        /// largest DiscountValue across these bands and the TieredDiscounts rows.
        /// </summary>
        public class QtyRangeDiscount
        {
            public double FromQty { get; set; }
            public double ToQty { get; set; }
            public double DiscountValue { get; set; }
            public string DiscountBy { get; set; }   // "amount" or "percent"
        }

        /// <summary>
        /// Only properties with a backing field raise PropertyChanged. Auto-properties such as
        /// OfferName, BuyX, BundlePrice, ComboPrice, StartTime and EndTime change silently, so
        /// bound views do not refresh when those are set alone. Dispose releases nothing: it resets
        /// fields to defaults so the instance can be reused.
        /// </summary>
        public class OfferModelMain : IDisposable, INotifyPropertyChanged
        {

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// CallerMemberName fills in the calling property's name when called with no argument.
            /// Derived properties must be raised by name, as the setters below do.
            /// </summary>
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            private DiscountTypesMd _discountType;
          

            [DefaultValue("")]
            public string OfferName { get; set; }
            /// <summary>
            /// The equality check compares references. Assigning the same DiscountTypesMd instance
            /// again does nothing, so the Introductory handling does not rerun, but a different
            /// instance with the same code does rerun it.
            /// </summary>
            public DiscountTypesMd DiscountType
            {
                get => _discountType;
                set
                {
                    if (_discountType == value) return;
                    _discountType = value;
                    OnDiscountTypeChanged();
                }
            }

            /// <summary>
            /// Every Is* flag and display value below is computed from DiscountType and has no
            /// setter of its own, so all of them are raised here whenever the type changes.
            /// </summary>
            private void OnDiscountTypeChanged()
            {
                OnPropertyChanged(nameof(DiscountType));
                OnPropertyChanged(nameof(IsBuyXGetY));
                OnPropertyChanged(nameof(IsBuySpecificItemsGetFreeItems));
                OnPropertyChanged(nameof(IsBundleDiscount));
                OnPropertyChanged(nameof(IsComboOffer));
                OnPropertyChanged(nameof(IsFlatDiscount));
                OnPropertyChanged(nameof(IsTieredDiscount));
                OnPropertyChanged(nameof(IsPaymentMethodDiscount));
                OnPropertyChanged(nameof(IsIntroductory));
                OnPropertyChanged(nameof(IsFlashSale));
                OnPropertyChanged(nameof(IsSeasonalDiscount));
                OnPropertyChanged(nameof(IsBulkPurchaseDiscount));
                OnPropertyChanged(nameof(IsReferralDiscount));
                OnPropertyChanged(nameof(IsLoyaltyDiscount));
                OnPropertyChanged(nameof(IsCouponCode));
                OnPropertyChanged(nameof(IsEarlyBird));
                OnPropertyChanged(nameof(IsGroupCouponDiscount));
                OnPropertyChanged(nameof(IsBuyNPayHighestX));
                OnPropertyChanged(nameof(CanChangeApplicableOn));
                OnPropertyChanged(nameof(DisplayDiscountValue));
                OnPropertyChanged(nameof(ShowOfferDateWindow));
                OnPropertyChanged(nameof(ShowSharedMinimumPurchase));
                OnPropertyChanged(nameof(ValidityFromDisplay));
                OnPropertyChanged(nameof(ValidityToDisplay));

                // Saves the current limit before forcing it to 1. The UsageLimit setter skips
                // updating prevUsageLimit while IsIntroductory is true, so the saved value
                // survives. For example, a limit of 5 becomes 1 on switching to Introductory, and
                // 5 comes back on switching away.
                if (IsIntroductory)
                {
                    CanChangeRegCustOnly = false;
                    IsRegCustOnly = true;
                    prevUsageLimit = UsageLimit;
                    UsageLimit = 1;
                }
                else
                {
                    // Outside Introductory, the UsageLimit setter keeps prevUsageLimit equal to
                    // the current limit, so moving between two non-introductory types leaves the
                    // limit unchanged. IsRegCustOnly is not restored here and stays true after
                    // leaving Introductory.
                    CanChangeRegCustOnly = true;
                    UsageLimit = prevUsageLimit;

                }


            }

            /// <summary>
            /// Each flag compares against one DiscountCode, so at most one is true at a time. A
            /// null DiscountType makes all of them false, because the null-conditional comparison
            /// is then false. These flags have no [JsonIgnore], so they are written to JSON, but
            /// having no setter they are not read back.
            /// </summary>
            [DefaultValue(false)]
            public bool IsBuyXGetY => DiscountType?.DiscountCode == Constants.DiscountTypes.BuyXGetY;
            [DefaultValue(false)]
            public bool IsBuySpecificItemsGetFreeItems => DiscountType?.DiscountCode == Constants.DiscountTypes.BuySpecificItemsGetFreeItems;
            [DefaultValue(false)]
            public bool IsBundleDiscount => DiscountType?.DiscountCode == Constants.DiscountTypes.BundleDiscount;
            [DefaultValue(false)]
            public bool IsComboOffer => DiscountType?.DiscountCode == Constants.DiscountTypes.ComboOffer;
            [DefaultValue(false)]
            public bool IsFlatDiscount => DiscountType?.DiscountCode == Constants.DiscountTypes.FlatDiscount;
            [DefaultValue(false)]
            public bool IsTieredDiscount => DiscountType?.DiscountCode == Constants.DiscountTypes.TieredDiscount;
            [DefaultValue(false)]
            public bool IsPaymentMethodDiscount => DiscountType?.DiscountCode == Constants.DiscountTypes.PaymentMethodDiscount;
            [DefaultValue(false)]
            public bool IsIntroductory => DiscountType?.DiscountCode == Constants.DiscountTypes.Introductory;
            [DefaultValue(false)]
            public bool IsFlashSale => DiscountType?.DiscountCode == Constants.DiscountTypes.FlashSale;
            [DefaultValue(false)]
            public bool IsSeasonalDiscount => DiscountType?.DiscountCode == Constants.DiscountTypes.SeasonalDiscount;
            [DefaultValue(false)]
            public bool IsBulkPurchaseDiscount => DiscountType?.DiscountCode == Constants.DiscountTypes.BulkPurchaseDiscount;
            [DefaultValue(false)]
            public bool IsReferralDiscount => DiscountType?.DiscountCode == Constants.DiscountTypes.ReferralDiscount;
            [DefaultValue(false)]
            public bool IsLoyaltyDiscount => DiscountType?.DiscountCode == Constants.DiscountTypes.LoyaltyDiscount;
            [DefaultValue(false)]
            public bool IsCouponCode => DiscountType?.DiscountCode == Constants.DiscountTypes.CouponCode;
            [DefaultValue(false)]
            public bool IsEarlyBird => DiscountType?.DiscountCode == Constants.DiscountTypes.EarlyBird;
            [DefaultValue(false)]
            public bool IsGroupCouponDiscount => DiscountType?.DiscountCode == Constants.DiscountTypes.GroupCouponDiscount;
            [DefaultValue(false)]
            public bool IsBuyNPayHighestX => DiscountType?.DiscountCode == Constants.DiscountTypes.BuyNPayHighestX;
            /// <summary>
            /// Bundle, combo, group coupon and buy-specific-items offers do not use ApplicableOn (Any/Category/Items).
            /// </summary>
            [DefaultValue(false)]
            public bool CanChangeApplicableOn => !IsBundleDiscount && !IsComboOffer && !IsGroupCouponDiscount && !IsBuySpecificItemsGetFreeItems;
            /// <summary>
            /// Group coupon offers only use per-coupon validity (CouponDuration + CouponDurationType).
            /// </summary>
            [JsonIgnore]
            public bool ShowOfferDateWindow => !IsGroupCouponDiscount;

            /// <summary>
            /// Group coupon, buy-specific-items and Buy N Pay at highest offers have no offer-level minimum purchase section.
            /// </summary>
            [JsonIgnore]
            public bool ShowSharedMinimumPurchase => !IsGroupCouponDiscount && !IsBuySpecificItemsGetFreeItems && !IsBuyNPayHighestX;

            /// <summary>
            /// Not persisted, and set only by OnDiscountTypeChanged. It stays false until a
            /// discount type has been assigned.
            /// </summary>
            private bool _canChangeRegCustOnly;
            [JsonIgnore]
            public bool CanChangeRegCustOnly
            {
                get => _canChangeRegCustOnly;
                set 
                {
                    if (_canChangeRegCustOnly == value) return;
                        _canChangeRegCustOnly = value;
                    OnPropertyChanged();
                }
            }

            [DefaultValue(0)]
            public double BuyX { get; set; }
            [DefaultValue(0)]
            public double GetY { get; set; }

            public DiscountBuyXGetYMd BXGYGroup { get; set; }

            /// <summary>
            /// For Buy N Pay Highest X offers, OfferItemCount is the value DisplayDiscountValue
            /// returns.
            /// </summary>
            [DefaultValue(0)]
            public double TotalItemCount { get; set; }
            [DefaultValue(0)]
            public double OfferItemCount { get; set; }


            private bool _hasGiftCard;

            [DefaultValue(false)]
            public bool HasGiftCard
            {
                get => _hasGiftCard;
                set
                {
                    if (_hasGiftCard == value)
                        return;
                    _hasGiftCard = value;
                    OnPropertyChanged();
                }
            }

            
            /// <summary>
            /// The comparison is exact on double. DisplayDiscountValue is raised as well because it
            /// returns DiscountValue for most types.
            /// </summary>
            private double _discountValue;
            [DefaultValue(0)]
            public double DiscountValue
            {
                get => _discountValue;
                set
                {
                    if (_discountValue == value) return;
                        _discountValue = value;
                     OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayDiscountValue));
                }
            }
            /// <summary>
            /// Used only for Display sorting: for Bundle, Combo, TieredDiscount — returns the price/threshold;
            /// for all other discount types — returns the regular DiscountValue.
            /// </summary>
            [JsonIgnore]
            public double DisplayDiscountValue
            {
                // Branches are checked in order, and only one type flag can be true. For a tiered
                // offer with tier values 10 and 25 and a quantity band of 15, the result is 25,
                // and with both lists empty it is 0. This value is raised only when DiscountType,
                // DiscountValue, LimitAmount or LimitAmountBy change. Editing BundlePrice,
                // ComboPrice, OfferItemCount or the tier collections does not raise it.
                get
                {
                    if (IsTieredDiscount)
                    {
                        // Largest value across both tier types
                        double byPrice = TieredDiscounts?.Count > 0
                            ? TieredDiscounts.Max(t => t.DiscountValue)
                            : 0.0;
                        double byQty   = QtyRangeDiscounts?.Count > 0
                            ? QtyRangeDiscounts.Max(t => t.DiscountValue)
                            : 0.0;
                        return Math.Max(byPrice, byQty);
                    }
                    if (IsBundleDiscount)   return BundlePrice;
                    if (IsComboOffer)       return ComboPrice;
                    // A group coupon with tiers shows its largest tier value. Without tiers it
                    // falls back to LimitAmount.
                    if (IsGroupCouponDiscount) return TieredDiscounts?.Count > 0
                        ? TieredDiscounts.Max(t => t.DiscountValue)
                        : LimitAmount;
                    if (IsBuyNPayHighestX)     return OfferItemCount;
                    return DiscountValue;
                }
            }

            /// <summary>
            /// Unlike MinimumPurchaseBy, a null assigned here is stored as null.
            /// </summary>
            private string _discountBy;
            [DefaultValue("percent")]
            public string DiscountBy
            {
                get => _discountBy;
                set
                {
                    if (_discountBy == value) return;
                        _discountBy = value;
                     OnPropertyChanged();
                }
            }

            [DefaultValue(0)]
            public double MinimumPurchaseValue { get; set; }

            private string _minimumPurchaseBy;
            [DefaultValue("amount")]
            public string MinimumPurchaseBy
            {
                get => _minimumPurchaseBy;
                set
                {
                    if (_minimumPurchaseBy == value) return;
                        // The equality check runs before the null fallback. Assigning null while
                        // the value is already null returns early and leaves it null. Assigning
                        // null while it is "amount" stores "amount" again and still raises
                        // PropertyChanged.
                        _minimumPurchaseBy = value ?? "amount";
                     OnPropertyChanged();
                }
            }

            private bool _isRegCustOnly;
            /// <summary>
            /// The field starts false even though the attribute says true, and Dispose sets it to
            /// false.
            /// </summary>
            [DefaultValue(true)]
            public bool IsRegCustOnly
            {
                get => _isRegCustOnly;
                set
                {
                    if (_isRegCustOnly == value) return;
                        _isRegCustOnly = value;
                     OnPropertyChanged();
                }
            }


            /// <summary>
            /// Holds the last limit set outside Introductory mode, so it can be restored when the
            /// offer stops being introductory.
            /// </summary>
            private int prevUsageLimit = 0;
            private int _usageLimit;
            [DefaultValue(0)]
            public int UsageLimit
            {
                get => _usageLimit;
                set
                {
                    if (_usageLimit == value) return;
                        _usageLimit = value;
                        // While introductory, the forced 1 and any edits are not remembered. Only
                        // non-introductory values become the limit that gets restored.
                        if (!IsIntroductory)
                        prevUsageLimit = value;
                     OnPropertyChanged();
                }
            }

            public DateTime StartTime { get; set; }
            public DateTime EndTime { get; set; }

            private DiscountApplicableMd _applicableOn;
            /// <summary>
            /// Reference equality, as with DiscountType. Changing it also raises IsSpecificItem and
            /// IsSpecificCategory.
            /// </summary>
            public DiscountApplicableMd ApplicableOn
            {
                get => _applicableOn;
                set
                {
                    if (_applicableOn == value) return;
                    _applicableOn = value;
                    OnApplicableOnChanged();
                }
            }

            private void OnApplicableOnChanged()
            {
                OnPropertyChanged(nameof(ApplicableOn));
                OnPropertyChanged(nameof(IsSpecificItem));
                OnPropertyChanged(nameof(IsSpecificCategory));
            }

            /// <summary>
            /// Exact, case-sensitive code match. A null ApplicableOn makes both flags false.
            /// </summary>
            public bool IsSpecificItem => ApplicableOn?.ApplicableCode == "SpecificItems";
            public bool IsSpecificCategory => ApplicableOn?.ApplicableCode == "SpecificCategory";

            private ObservableCollection<ItemsList> _SelectedItems;
            /// <summary>
            /// Created on first read, so the getter never returns null, even after null has been
            /// assigned. The ShouldSerialize methods rely on this.
            /// </summary>
            public ObservableCollection<ItemsList> SelectedItems { get => _SelectedItems ?? (_SelectedItems = new ObservableCollection<ItemsList>()); set => _SelectedItems = value; }

            /// <summary>
            /// Newtonsoft calls ShouldSerialize methods by naming convention, so an empty list is
            /// left out of the JSON. When it is absent on load, the getter supplies a new empty
            /// list.
            /// </summary>
            public bool ShouldSerializeSelectedItems() => SelectedItems.Any();

            private ObservableCollection<ItemsList> _PurchaseItems;
            public ObservableCollection<ItemsList> PurchaseItems { get => _PurchaseItems ?? (_PurchaseItems = new ObservableCollection<ItemsList>()); set => _PurchaseItems = value; }

            public bool ShouldSerializePurchaseItems() => PurchaseItems.Any();

            private ObservableCollection<ItemsList> _FreeItems;

            public ObservableCollection<ItemsList> FreeItems { get => _FreeItems ?? (_FreeItems = new ObservableCollection<ItemsList>()); set => _FreeItems = value; }

            public bool ShouldSerializeFreeItems() => FreeItems.Any();
            /// <summary>
            /// Unlike the item lists, this is not created on demand and can be null. That is why
            /// its ShouldSerialize method and Dispose guard against null.
            /// </summary>
            public ObservableCollection<GiftCouponMd>? CouponCodes { get; set; }
            public bool ShouldSerializeCouponCodes() => (CouponCodes ?? Enumerable.Empty<GiftCouponMd>()).Any();

            [DefaultValue(0)]
            public double BundleQuantity { get; set; }
            [DefaultValue(0)]
            public double BundlePrice { get; set; }

            private ObservableCollection<ItemsList> _ComboItems;
            public ObservableCollection<ItemsList> ComboItems { get => _ComboItems ?? (_ComboItems = new ObservableCollection<ItemsList>()); set => _ComboItems = value; }
            [DefaultValue(0)]
            public double ComboPrice { get; set; }

            private string _paymentMethod;
            [DefaultValue("")]
            public string PaymentMethod
            {
                get => _paymentMethod;
                set
                {
                    if (_paymentMethod == value) return;
                        _paymentMethod = value;
                     OnPropertyChanged();
                }
            }

            [DefaultValue(0)]
            public int EarlyBirdEndHour { get; set; }
            [DefaultValue(0)]
            public int EarlyBirdEndMinute { get; set; }

            /// <summary>
            /// Created on first read, as with the item lists.
            /// </summary>
            private System.Collections.ObjectModel.ObservableCollection<string> _groupCouponDepartments;

            /// <summary>
            /// Department names covered by this GroupCouponDiscount offer.
            /// Full list; <see cref="GroupCouponDepartment"/> is a single string.
            /// </summary>
            public System.Collections.ObjectModel.ObservableCollection<string> GroupCouponDepartments
            {
                get => _groupCouponDepartments ?? (_groupCouponDepartments = new System.Collections.ObjectModel.ObservableCollection<string>());
                set => _groupCouponDepartments = value;
            }

            public bool ShouldSerializeGroupCouponDepartments() =>
                GroupCouponDepartments != null && GroupCouponDepartments.Any();

            [DefaultValue("")]
            public string GroupCouponDepartment { get; set; }

            /// <summary>
            /// Always false, so this field is never written. Newtonsoft still reads it from JSON
            /// that contains it, because ShouldSerialize affects only writing.
            /// </summary>
            public bool ShouldSerializeGroupCouponDepartment() => false;

            private double _limitAmount;
            /// <summary>
            /// Group coupon discount limit (fixed amount or percent value from <see cref="LimitAmountBy"/>, e.g. 20 = 20% when percent).
            /// </summary>
            [DefaultValue(0)]
            public double LimitAmount
            {
                get => _limitAmount;
                set
                {
                    // Raises DisplayDiscountValue because group coupons without tiers display
                    // LimitAmount.
                    if (_limitAmount == value) return;
                    _limitAmount = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayDiscountValue));
                }
            }

            private string _limitAmountBy;
            /// <summary>
            /// Group coupon discount style: "amount" or "percent".
            /// </summary>
            [DefaultValue("amount")]
            public string LimitAmountBy
            {
                get => _limitAmountBy;
                set
                {
                    if (_limitAmountBy == value) return;
                    // Null becomes "amount" after the equality check, as in MinimumPurchaseBy.
                    _limitAmountBy = value ?? "amount";
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(DisplayDiscountValue));
                }
            }

            /// <summary>
            /// The field starts at 0 despite the attribute saying 30. Only Dispose sets it to 30.
            /// </summary>
            private int _couponDuration;
            [DefaultValue(30)]
            public int CouponDuration
            {
                get => _couponDuration;
                set
                {
                    if (_couponDuration == value) return;
                    _couponDuration = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ValidityFromDisplay));
                    OnPropertyChanged(nameof(ValidityToDisplay));
                }
            }

            private string _couponDurationType;
            [DefaultValue("D")]
            public string CouponDurationType
            {
                get => _couponDurationType;
                set
                {
                    if (_couponDurationType == value) return;
                    // Null becomes "D", so ValidityToDisplay falls back to days.
                    _couponDurationType = value ?? "D";
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(ValidityFromDisplay));
                    OnPropertyChanged(nameof(ValidityToDisplay));
                }
            }

            /// <summary>
            /// For a group coupon this shows only the count, for example "12" with
            /// CouponDurationType "M", which ValidityToDisplay pairs with "Month(s) from purchase".
            /// Other offers show StartTime with month names from the current culture.
            /// </summary>
            [JsonIgnore]
            public string ValidityFromDisplay => IsGroupCouponDiscount
                ? CouponDuration.ToString()
                : StartTime.ToString("dd MMM yy HH:mm");

            [JsonIgnore]
            public string ValidityToDisplay
            {
                get
                {
                    if (IsGroupCouponDiscount)
                    {
                        // Matching is case-sensitive. "D" and any unknown code, such as a
                        // lowercase "m", fall to the days text.
                        return CouponDurationType switch
                        {
                            "H" => "hr from purchase",
                            "M" => "Month(s) from purchase",
                            "Y" => "Year(s) from purchase",
                            _ => "Day(s) from purchase"
                        };
                    }
                    return EndTime.ToString("dd MMM yy HH:mm");
                }
            }

            private Constants.DiscountTypes? _nextDiscountType;
            [DefaultValue(null)]
            public Constants.DiscountTypes? NextDiscountType
            {
                get => _nextDiscountType;
                set
                {
                    if (_nextDiscountType == value) return;
                        _nextDiscountType = value;
                     OnPropertyChanged();
                }
            }

            private int _nextOfferId;
            [DefaultValue(0)]
            public int NextOfferId
            {
                get => _nextOfferId;
                set
                {
                    if (_nextOfferId == value) return;
                        _nextOfferId = value;
                     OnPropertyChanged();
                }
            }

            private bool _isNextOfferVisible = true;
            [DefaultValue(true)]
            public bool IsNextOfferVisible
            {
                get => _isNextOfferVisible;
                set
                {
                    if (_isNextOfferVisible == value) return;
                    _isNextOfferVisible = value;
                    OnPropertyChanged();
                }
            }

            /// <summary>
            /// Computed, and not raised when NextOfferId or NextDiscountType change, so a bound
            /// view reads it again only when its binding is refreshed.
            /// </summary>
            [JsonIgnore]
            public bool HasConfiguredNextOffer => NextOfferId > 0 || NextDiscountType != null;

            private ObservableCollection<TieredDiscount> _TieredDiscounts;
            /// <summary>
            /// Created on first read, as with the other collections. Adding or removing rows does
            /// not raise DisplayDiscountValue.
            /// </summary>
            public ObservableCollection<TieredDiscount> TieredDiscounts { get => _TieredDiscounts ?? (_TieredDiscounts = new ObservableCollection<TieredDiscount>()); set => _TieredDiscounts = value; }
            public bool ShouldSerializeTieredDiscounts() => TieredDiscounts != null && TieredDiscounts.Any();

            private ObservableCollection<QtyRangeDiscount> _QtyRangeDiscounts;
            public ObservableCollection<QtyRangeDiscount> QtyRangeDiscounts { get => _QtyRangeDiscounts ?? (_QtyRangeDiscounts = new ObservableCollection<QtyRangeDiscount>()); set => _QtyRangeDiscounts = value; }
            public bool ShouldSerializeQtyRangeDiscounts() => QtyRangeDiscounts != null && QtyRangeDiscounts.Any();

            private ObservableCollection<string> _SelectedCategories;
            public ObservableCollection<string> SelectedCategories { get => _SelectedCategories ?? (_SelectedCategories = new ObservableCollection<string>()); set => _SelectedCategories = value; }
            public bool ShouldSerializeSelectedCategories() => SelectedCategories != null && SelectedCategories.Any();

            [DefaultValue(0)]
            public int OfferId { get; set; }

            // ── Runtime/UI-only fields ──────────────────────────────────────
            // [JsonIgnore] so these never get serialized.
            private bool _isApplicable;
            /// <summary>
            /// Setting this to false also clears IsSelectedForApply, so an offer that no longer
            /// applies cannot stay selected. Setting it to true does not select the offer.
            /// </summary>
            [JsonIgnore]
            public bool IsApplicable
            {
                get => _isApplicable;
                set
                {
                    if (_isApplicable == value) return;
                    _isApplicable = value;
                    OnPropertyChanged();
                    if (!value) IsSelectedForApply = false;
                }
            }

            private bool _isSelectedForApply;
            [JsonIgnore]
            public bool IsSelectedForApply
            {
                get => _isSelectedForApply;
                set
                {
                    if (_isSelectedForApply == value) return;
                    _isSelectedForApply = value;
                    OnPropertyChanged();
                }
            }

            private string _applicabilityReason;
            [JsonIgnore]
            public string ApplicabilityReason
            {
                get => _applicabilityReason;
                set
                {
                    if (_applicabilityReason == value) return;
                    _applicabilityReason = value;
                    OnPropertyChanged();
                }
            }
            private double _computedDiscountAmount;
            [JsonIgnore]
            public double ComputedDiscountAmount
            {
                get => _computedDiscountAmount;
                set
                {
                    if (_computedDiscountAmount == value) return;
                    _computedDiscountAmount = value;
                    OnPropertyChanged();
                }
            }

            // Local cart display state only: hide exact Next Offer from Current Offers.
            private bool _isHiddenAsNextOffer;
            /// <summary>
            /// Also raises IsVisibleInOfferList, the inverse a view can bind to directly.
            /// </summary>
            [JsonIgnore]
            public bool IsHiddenAsNextOffer
            {
                get => _isHiddenAsNextOffer;
                set
                {
                    if (_isHiddenAsNextOffer == value) return;
                    _isHiddenAsNextOffer = value;
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(IsVisibleInOfferList));
                }
            }

            [JsonIgnore]
            public bool IsVisibleInOfferList => !IsHiddenAsNextOffer;

            /// <summary>
            /// Uses a 12-hour clock with AM/PM, unlike the 24-hour format in ValidityFromDisplay
            /// and ValidityToDisplay.
            /// </summary>
            [JsonIgnore]
            public string EndTimeDisplay => EndTime.ToString("dd MMM h:mm tt");
            /// <summary>
            /// The auto-property starts false despite the attribute saying true. Dispose sets it to
            /// true.
            /// </summary>
            [DefaultValue(true)]
            public bool IsActive { get; set; }
            /// <summary>
            /// Goes through the setters, so bound views are notified for every notifying property
            /// it resets. Collections are cleared in place, so any code holding them sees them
            /// emptied. PurchaseItems, FreeItems, BXGYGroup, BuyX, GetY, HasGiftCard, DiscountBy
            /// and the runtime apply flags are left as they are.
            /// </summary>
            public void Dispose()
            {
                OfferName = "";
                // Clearing the type first runs the non-introductory branch. That unlocks
                // CanChangeRegCustOnly and means the later UsageLimit = 0 also resets
                // prevUsageLimit to 0.
                DiscountType = null;
                DiscountValue = 0;
                MinimumPurchaseValue = 0;
                MinimumPurchaseBy = "amount";
                IsRegCustOnly = false;
                UsageLimit = 0;
                StartTime = DateTime.Now;
                // The last tick of today, so the default window ends at 23:59:59.9999999 today.
                EndTime = DateTime.Today.AddDays(1).AddTicks(-1);
                ApplicableOn = null;
                SelectedItems?.Clear();
                CouponCodes?.Clear();
                BundleQuantity = 0;
                BundlePrice = 0;
                ComboItems?.Clear();
                ComboPrice = 0;
                PaymentMethod = "";
                TieredDiscounts?.Clear();
                QtyRangeDiscounts?.Clear();
                SelectedCategories?.Clear();
                EarlyBirdEndHour = 0;
                EarlyBirdEndMinute = 0;
                GroupCouponDepartments?.Clear();
                GroupCouponDepartment = "";
                LimitAmount = 0;
                LimitAmountBy = "amount";
                CouponDuration = 30;
                CouponDurationType = "D";
                NextDiscountType = null;
                NextOfferId = 0;
                IsNextOfferVisible = true;
                IsHiddenAsNextOffer = false;
                TotalItemCount = 0;
                OfferItemCount = 0;
                OfferId = 0;
                IsActive = true;
            }
        }
    }
}
