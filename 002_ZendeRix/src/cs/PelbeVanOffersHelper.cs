/*
 * Loads active offers from the `offers` table, decides which of them apply to an invoice and how
 * much each takes off, and runs the coupon lifecycle for coupon-code and department (group) coupon
 * offers. GetActiveOffersAsync builds offer models from each row's JSON `moredetails` column.
 * EvaluateAllOffers then calls EvaluateOffer for each offer and writes applicability, reason,
 * computed discount and selection flags back onto the shared offer objects; later calls such as
 * IsDeptCouponClaimedOnBill, IsSameBillCouponClaim and IssueGroupCouponsForInvoiceAsync read those
 * flags. A group-coupon offer can hide a "next offer", chosen by id or by discount type, until one
 * of its coupons is claimed on the bill. On save, claimed codes are marked redeemed and newly
 * earned coupons are issued, both by reading, changing and rewriting the same JSON column.
 * Per-customer usage limits rely on counts that LoadCustomerOfferUsageAsync places on the invoice;
 * without them each offer counts as unused.
 */
using ZendeRix.Constants;
using ZendeRix.Models;
using static ZendeRix.Models.OffersModel;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZendeRix.cs
{
    public static partial class PelbeVanOffersHelper
    {
        /// <summary>
        /// Streams active offers newest first, maps each row to a tuple with DBNull turned into ""
        /// (id, name), "{}" (JSON) or false (active), then copies the settings out of the JSON. Any
        /// exception ends the loop silently, and the method returns the offers already added, so a
        /// failure partway through yields a partial list.
        /// </summary>
        public static async System.Threading.Tasks.Task<List<OfferModelMain>> GetActiveOffersAsync()
        {
            var list = new List<OfferModelMain>();
            try
            {
                var sql =
                    "SELECT `id`, `OfferName`, `moredetails`, `IsActive` FROM `offers` WHERE `IsActive` = 1 ORDER BY `CreatedDate` DESC";

                // Both lookup lists are built once per call. The offer's DiscountType and
                // ApplicableOn are replaced by the entry with the same code, so a stored code that
                // is not in these lists becomes null. EvaluateOffer then reports a null type as
                // "Offer type not configured".
                var discountTypes = GetDiscountTypesList();
                var applicableOn = GetApplicableOnList();

                // Item1 to Item4 of each row are id, name, JSON text and active flag, in the order
                // of the tuple built here.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r =>
                    (
                        r["id"] is DBNull ? "" : r["id"].ToString(),
                        r["OfferName"] is DBNull ? "" : r["OfferName"].ToString(),
                        r["moredetails"] is DBNull ? "{}" : r["moredetails"].ToString(),
                        !(r["IsActive"] is DBNull) && Convert.ToBoolean(r["IsActive"])
                    )))
                {
                    var offer = new OfferModelMain
                    {
                        OfferId = ZendeRixHelper.ConvertToInt(row.Item1),
                        OfferName = row.Item2,
                        IsActive = row.Item4
                    };

                    // For DBNull the tuple already holds "{}"; the ?? only covers a null from
                    // ToString. When the JSON is not valid, the offer keeps only its id, name and
                    // active flag.
                    var moredetails = row.Item3 ?? "{}";
                    if (ZendeRixHelper.IsValidJson(moredetails))
                    {
                        // The JSON is read into the same model type and copied field by field, so
                        // any JSON field not copied below never reaches the offer. The single
                        // GroupCouponDepartment value arrives only through the merge into
                        // GroupCouponDepartments.
                        var md = Newtonsoft.Json.JsonConvert
                            .DeserializeObject<OfferModelMain>(moredetails);
                        if (md != null)
                        {
                            // Matched by code against the fresh list, so the offer holds the
                            // list's entry and not the deserialized object.
                            offer.DiscountType = discountTypes
                                .FirstOrDefault(x => x.DiscountCode == md.DiscountType?.DiscountCode);

                            offer.DiscountValue = md.DiscountValue;
                            offer.DiscountBy = md.DiscountBy;
                            offer.BuyX = md.BuyX;
                            offer.GetY = md.GetY;
                            offer.BXGYGroup = md.BXGYGroup;
                            offer.TotalItemCount = md.TotalItemCount;
                            offer.OfferItemCount = md.OfferItemCount;
                            offer.BundleQuantity = md.BundleQuantity;
                            offer.BundlePrice = md.BundlePrice;
                            offer.ComboPrice = md.ComboPrice;
                            offer.PaymentMethod = md.PaymentMethod;
                            offer.MinimumPurchaseValue = md.MinimumPurchaseValue;
                            // Blank or missing modes default to "amount", the same default that
                            // NormalizeGroupCouponAmountBy applies.
                            offer.MinimumPurchaseBy = string.IsNullOrWhiteSpace(md.MinimumPurchaseBy) ? "amount" : md.MinimumPurchaseBy;
                            offer.IsRegCustOnly = md.IsRegCustOnly;
                            offer.UsageLimit = md.UsageLimit;
                            offer.StartTime = md.StartTime;
                            offer.EndTime = md.EndTime;
                            offer.EarlyBirdEndHour = md.EarlyBirdEndHour;
                            offer.EarlyBirdEndMinute = md.EarlyBirdEndMinute;
                            offer.LimitAmount = md.LimitAmount;
                            offer.LimitAmountBy = string.IsNullOrWhiteSpace(md.LimitAmountBy) ? "amount" : md.LimitAmountBy;
                            // A zero or negative duration becomes 30, and a blank type becomes
                            // "D", which CalculateCouponExpiry treats as days; for example, a
                            // stored 0 with no type gives a 30-day coupon.
                            offer.CouponDuration = md.CouponDuration > 0 ? md.CouponDuration : 30;
                            offer.CouponDurationType = string.IsNullOrWhiteSpace(md.CouponDurationType) ? "D" : md.CouponDurationType;
                            offer.NextDiscountType = md.NextDiscountType;
                            offer.NextOfferId = md.NextOfferId;
                            // A next-offer target, by id or by type, forces IsNextOfferVisible to
                            // true; only when neither is set does the stored flag apply.
                            offer.IsNextOfferVisible = md.NextOfferId > 0 || md.NextDiscountType.HasValue
                                ? true
                                : md.IsNextOfferVisible;
                            // Folds the list and the single department field into one
                            // case-insensitive, duplicate-free collection.
                            offer.GroupCouponDepartments = MergeGroupCouponDepartments(md);
                            // Scope code lookup works like the discount type lookup: an unknown
                            // code leaves ApplicableOn null, and LineMatchesOfferScope then treats
                            // every line as in scope.
                            offer.ApplicableOn = applicableOn
                                .FirstOrDefault(x => x.ApplicableCode == md.ApplicableOn?.ApplicableCode);

                            offer.HasGiftCard = md.HasGiftCard;
                            
                            // Each collection is copied into a new ObservableCollection only when
                            // the JSON supplied it; otherwise the property keeps whatever value
                            // the new OfferModelMain started with.
                            if (md.SelectedItems != null)
                                offer.SelectedItems = new System.Collections.ObjectModel.ObservableCollection<ItemsList>(md.SelectedItems);
                            if (md.PurchaseItems != null)
                                offer.PurchaseItems = new System.Collections.ObjectModel.ObservableCollection<ItemsList>(md.PurchaseItems);
                            if (md.FreeItems != null)
                                offer.FreeItems = new System.Collections.ObjectModel.ObservableCollection<ItemsList>(md.FreeItems);
                            if (md.ComboItems != null)
                                offer.ComboItems = new System.Collections.ObjectModel.ObservableCollection<ItemsList>(md.ComboItems);
                            if (md.CouponCodes != null)
                                offer.CouponCodes = new ObservableCollection<GiftCouponMd>(md.CouponCodes);
                            if (md.TieredDiscounts != null)
                                offer.TieredDiscounts = new System.Collections.ObjectModel.ObservableCollection<TieredDiscount>(md.TieredDiscounts);
                            if (md.QtyRangeDiscounts != null)
                                offer.QtyRangeDiscounts = new System.Collections.ObjectModel.ObservableCollection<QtyRangeDiscount>(md.QtyRangeDiscounts);
                            if (md.SelectedCategories != null)
                                offer.SelectedCategories = new System.Collections.ObjectModel.ObservableCollection<string>(md.SelectedCategories);
                        }
                    }

                    list.Add(offer);
                }
            }
            catch (Exception) { }
            return list;
        }

        /// <summary>
        /// Re-evaluates every offer against the invoice and mutates each offer in place:
        /// IsHiddenAsNextOffer, IsApplicable, ApplicabilityReason, ComputedDiscountAmount and
        /// IsSelectedForApply. Percentage results become amounts on the before-offers total; for
        /// example, 10% on a total of 250 gives 25.00. The isFirstLoad flag changes only the rule
        /// for auto-selecting an applicable offer.
        /// </summary>
        public static void EvaluateAllOffers(IEnumerable<OfferModelMain> offers, InvoiceMainDatas invoice,
            string paymentMethod = "", bool isFirstLoad = false)
        {
            // The total before offers is the base for every percentage, so percentage offers do
            // not compound on each other within one pass.
            double total = invoice.TotalSumBeforeOffers;
            var sessionCodes = GetSessionAppliedCouponCodes(invoice);
            // Reuses the caller's list when it already is one, so the sequence is not enumerated
            // again by each helper below.
            var offerList = offers as IList<OfferModelMain> ?? offers.ToList();
            // The gate sets are computed once, from the whole list, before any offer is touched.
            // IsDeptCouponClaimedOnBill can therefore see the flags left by the previous pass.
            var gatedNextIds = GetGatedNextOfferIds(offerList);
            var unlockedNextIds = GetUnlockedNextOfferIds(offerList, invoice, paymentMethod);
            var gatedTypes = GetGatedNextOfferTypes(offerList);
            var unlockedTypes = GetUnlockedNextOfferTypes(offerList, invoice, paymentMethod);
            foreach (var offer in offerList)
            {
                // Remembers whether the offer was applicable before this pass; the selection rule
                // below uses it.
                var prevRevealState = offer.IsApplicable;
                offer.IsHiddenAsNextOffer = false;
                // An offer whose id is some active group offer's NextOfferId stays hidden until
                // that source's coupon is claimed on this bill. The type gate applies only to
                // offers not gated by id. For example, if an offer's id is both gated and
                // unlocked, it is shown even if its type is gated and still locked.
                var isGatedById = gatedNextIds.Contains(offer.OfferId) && !unlockedNextIds.Contains(offer.OfferId);
                var isGatedByType = offer.DiscountType?.DiscountCode is { } t
                    && gatedTypes.Contains(t)
                    && !unlockedTypes.Contains(t)
                    && !gatedNextIds.Contains(offer.OfferId);
                // A hidden offer is fully reset (not applicable, not selected, zero discount) and
                // skips all further evaluation.
                if (isGatedById || isGatedByType)
                {
                    offer.IsHiddenAsNextOffer = true;
                    offer.IsApplicable = false;
                    offer.IsSelectedForApply = false;
                    offer.ComputedDiscountAmount = 0;
                    offer.ApplicabilityReason = "Available after claiming Dept Coupon";
                    continue;
                }

                // Coupon-bearing offers are first checked against the codes entered on this bill.
                // Only codes that belong to this offer are kept, and duplicates that differ only
                // in case are removed.
                if (offer.IsCouponCode || offer.IsGroupCouponDiscount)
                {
                    var validCodes = sessionCodes
                        .Where(code => HasCouponCode(offer, code))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList();

                    if (validCodes.Count > 0)
                    {
                        double accumulatedDiscount = 0;
                        string lastReason = "";
                        bool anyValid = false;
                        foreach (var code in validCodes)
                        {
                            // Only results carrying a fixed amount or a percentage count as a
                            // claimed coupon. A group-coupon evaluation that only previews earning
                            // returns valid with the flag false and no percentage and is ignored
                            // here.
                            var (valid, reason, pct, amt, percent) = EvaluateOffer(offer, invoice, paymentMethod, code);
                            if (valid && (percent || pct > 0))
                            {
                                anyValid = true;
                                // Fixed amounts add as-is and percentages add against the bill
                                // total; for example, a 50.00 code and a 10% code on a 300 total
                                // accumulate 50 + 30 = 80.
                                accumulatedDiscount += percent ? amt : Math.Round(total * pct / 100d, 2);
                                lastReason = reason;
                            }
                        }

                        if (anyValid)
                        {
                            offer.IsApplicable = true;
                            offer.ComputedDiscountAmount = Math.Max(0, accumulatedDiscount);
                            // For a group offer, a second evaluation without a code gives the earn
                            // preview ("Eligible for 1 coupon..."). It is appended to the reason
                            // only when it is valid, not a fixed-amount result, and not blank.
                            string scopPrefix = "";
                            if (offer.IsGroupCouponDiscount)
                            {
                                var (scopeValid, scopeReason, _, _, scopePercent) =
                                    EvaluateOffer(offer, invoice, paymentMethod, "");
                                if (scopeValid && !scopePercent
                                    && !string.IsNullOrWhiteSpace(scopeReason))
                                {
                                    scopPrefix = " · " + scopeReason;
                                }
                            }

                            // With one code the reason is that code's own message. With several, a
                            // summary is shown instead; for example, "2 coupons applied: 80.00
                            // off.".
                            offer.ApplicabilityReason = validCodes.Count == 1
                                ? lastReason + scopPrefix
                                : $"{validCodes.Count} coupons applied: {accumulatedDiscount:N2} off.{scopPrefix}";
                            // On the first load, an applicable offer is auto-selected unless the
                            // invoice is being edited or is a pay-later edit. On later passes it
                            // is selected only if it was not applicable before this pass. An offer
                            // the user deselected while it stayed applicable is therefore left
                            // deselected.
                            var withinClaimWindow =
                                isFirstLoad ? !invoice.editing && !invoice.PayLaterIsEdit : !prevRevealState;
                            if (!withinClaimWindow) continue;
                            offer.IsSelectedForApply = true;
                            continue;
                        }

                        // Codes matched this offer, but none of them produced an amount or a
                        // percentage, so the offer is cleared and deselected.
                        offer.IsApplicable = false;
                        offer.ComputedDiscountAmount = 0;
                        offer.IsSelectedForApply = false;
                        offer.ApplicabilityReason = "Applied coupon(s) are not valid.";
                        continue;
                    }

                    // A coupon-code offer with no matching code on the bill stops here. A
                    // group-coupon offer with no code falls through to the plain evaluation, which
                    // gives its earn preview.
                    if (offer.IsCouponCode)
                    {
                        offer.IsApplicable = false;
                        offer.ApplicabilityReason = "Requires a coupon code — use Apply";
                        offer.ComputedDiscountAmount = 0;
                        continue;
                    }
                }

                // The general path covers non-coupon offers and group offers without a claimed
                // code. Group offers keep their reason even when valid, because that reason is the
                // earn preview text.
                var (valid2, reason2, pct2, amt2, percent2) = EvaluateOffer(offer, invoice, paymentMethod);
                offer.IsApplicable = valid2;
                offer.ApplicabilityReason = valid2 && !offer.IsGroupCouponDiscount ? "" : reason2;

                if (valid2)
                {
                    // Types that give valid results with zero amount, zero percent and a false
                    // flag (Buy X Get Y, Buy N, the group earn preview) get a computed discount of
                    // 0 here.
                    double computed = percent2 ? amt2 : Math.Round(total * pct2 / 100d, 2);
                    offer.ComputedDiscountAmount = Math.Max(0, computed);
                    // Same selection rule as the coupon path; an offer outside the window keeps
                    // its previous selection.
                    var selAllow = isFirstLoad ? !invoice.editing && !invoice.PayLaterIsEdit : !prevRevealState;
                    if (selAllow)
                    {
                        offer.IsSelectedForApply = true;
                    }
                }
                else
                {
                    offer.ComputedDiscountAmount = 0;
                    offer.IsSelectedForApply = false;
                }
            }
        }

        /// <summary>
        /// Checks one offer against the invoice and returns (valid, reason, percent, amount, flag).
        /// When the last flag is true, callers take amountValue as the discount; when it is false,
        /// they take percentValue percent of the total. The checks run in order: date window,
        /// minimum purchase, registered customer and usage, cart scope, configured type, then rules
        /// for each type. The first failure returns with a message for the user. The coupon code is
        /// used only by the CouponCode and GroupCouponDiscount cases.
        /// </summary>
        public static (bool valid, string reason, double percentValue, double amountValue, bool isPercentFixed)
            EvaluateOffer(
                OfferModelMain offer,
                InvoiceMainDatas invoice,
                string paymentMethod = "",
                string couponCode = "")
        {
            // Local time, compared with the offer's StartTime and EndTime and, for early bird,
            // with today's cut-off.
            var now = DateTime.Now;
            // Group-coupon offers skip the date window and minimum purchase check. For them,
            // MinimumPurchaseValue is the earning threshold used by ResolveGroupCouponTier and
            // ResolveMinimumPurchaseUnit.
            var isGroupCouponOffer = offer.DiscountType?.DiscountCode == DiscountTypes.GroupCouponDiscount;
            if (!isGroupCouponOffer)
            {
                if (now < offer.StartTime)
                    return (false, $"This offer is not active yet. Starts {offer.StartTime:dd MMM yyyy HH:mm}.", 0, 0, false);
                if (now > offer.EndTime)
                    return (false, $"This offer has expired ({offer.EndTime:dd MMM yyyy HH:mm}).", 0, 0, false);
            }

            double total = invoice.TotalSumBeforeOffers;

            if (!isGroupCouponOffer && offer.MinimumPurchaseValue > 0 && total < offer.MinimumPurchaseValue)
                return (false, $"Minimum purchase of {offer.MinimumPurchaseValue:N2} required (cart total: {total:N2}).", 0, 0, false);

            if (offer.IsRegCustOnly)
            {
                if (invoice?.Customerx == null || !invoice.Customerx.IsCustomerSelected)
                    return (false, "This offer is for registered customers only. Select a customer.", 0, 0, false);
                // The per-customer count comes from the dictionary filled by
                // LoadCustomerOfferUsageAsync. A missing dictionary or entry leaves used at 0. For
                // example, with a limit of 2 and 2 earlier invoices, the offer is refused.
                if (offer.UsageLimit > 0 && offer.OfferId > 0)
                {
                    int used = 0;
                    invoice.CustomerOfferUsageByOfferId?.TryGetValue(offer.OfferId, out used);
                    if (used >= offer.UsageLimit)
                        return (false, $"Usage limit reached ({used}/{offer.UsageLimit} per customer).", 0, 0, false);
                }
            }

            // At least one cart line must be in the offer's scope, so an empty cart or a cart with
            // no qualifying lines fails here for every type.
            if (!CheckApplicableScope(offer, invoice))
                return (false, "No qualifying items in cart for this offer.", 0, 0, false);

            // The code is read with ?. before the null check, so a missing type reaches the
            // message below and not an exception.
            var dt = offer.DiscountType?.DiscountCode;
            if (offer.DiscountType == null)
                return (false, "Offer type not configured. Please edit and re-save this offer.", 0, 0, false);
            switch (dt)
            {
                case DiscountTypes.FlatDiscount:
                case DiscountTypes.Introductory:
                case DiscountTypes.FlashSale:
                case DiscountTypes.SeasonalDiscount:
                case DiscountTypes.ReferralDiscount:
                case DiscountTypes.LoyaltyDiscount:
                    // These types use only DiscountValue and DiscountBy; see ApplySimpleDiscount.
                    return ApplySimpleDiscount(offer);

                case DiscountTypes.BulkPurchaseDiscount:
                    // BuyX is reused here as a minimum total quantity over all cart lines, free
                    // lines included; for example, BuyX 10 with 7 units in the cart is refused
                    // with "cart qty: 7".
                    double qtyTotal = invoice.Data.Sum(x => x.qty);
                    if (offer.BuyX > 0 && qtyTotal < offer.BuyX)
                        return (false, $"Requires minimum qty of {offer.BuyX} (cart qty: {qtyTotal}).", 0, 0, false);
                    return ApplySimpleDiscount(offer);

                case DiscountTypes.PaymentMethodDiscount:
                    // A payment method is enforced only when both the offer and the caller name
                    // one. An empty paymentMethod from the caller passes, and the comparison
                    // ignores case.
                    if (!string.IsNullOrEmpty(offer.PaymentMethod)
                        && !string.IsNullOrEmpty(paymentMethod)
                        && !offer.PaymentMethod.Equals(paymentMethod, StringComparison.OrdinalIgnoreCase))
                        return (false, $"This offer requires payment by {offer.PaymentMethod}.", 0, 0, false);
                    return ApplySimpleDiscount(offer);

                // Picks the highest amount tier the total reaches and the quantity range that
                // contains the cart quantity, and adds both when both match. For example, with
                // tiers 500 → 5% and 1000 → 10%, a 1200 total and 6 units in a 5–10 range worth 20
                // (amount) give 120 + 20 = 140. The result is returned as a fixed amount. Any
                // DiscountBy other than exactly "amount" is taken as a percentage.
                case DiscountTypes.TieredDiscount:
                    bool hasAmountTiers = offer.TieredDiscounts != null && offer.TieredDiscounts.Any();
                    bool hasQtyTiers = offer.QtyRangeDiscounts != null && offer.QtyRangeDiscounts.Any();

                    if (!hasAmountTiers && !hasQtyTiers)
                        return (false, "No tiers configured for this offer.", 0, 0, false);

                    var tier = hasAmountTiers
                        ? offer.TieredDiscounts.Where(t => total >= t.Amount).OrderByDescending(t => t.Amount).FirstOrDefault()
                        : null;

                    double cartTotalQty = invoice.Data.Sum(x => x.qty);
                    // Both ends of a range are inclusive. If ranges overlap, the one with the
                    // highest FromQty wins.
                    var qtyRange = hasQtyTiers
                        ? offer.QtyRangeDiscounts.Where(q => cartTotalQty >= q.FromQty && cartTotalQty <= q.ToQty).OrderByDescending(q => q.FromQty).FirstOrDefault()
                        : null;

                    if (tier == null && qtyRange == null)
                        return (false, $"Cart (total {total:N2}, qty {cartTotalQty:N0}) does not meet any tier.", 0, 0, false);

                    double combined = 0;
                    if (tier != null)
                        combined += tier.DiscountBy == "amount" ? tier.DiscountValue : Math.Round(total * tier.DiscountValue / 100, 2);
                    if (qtyRange != null)
                        combined += qtyRange.DiscountBy == "amount" ? qtyRange.DiscountValue : Math.Round(total * qtyRange.DiscountValue / 100, 2);
                    combined = Math.Max(0, combined);
                    if (combined <= 0) return (false, "Configured tier discount is zero.", 0, 0, false);
                    return (true, $"Tiered discount applied: {combined:N2} off.", 0, combined, true);

                // Bundles price whole groups of BundleQuantity units at BundlePrice, and leftover
                // units at the cart's average unit price. For example, a bundle of 3 for 100 with
                // 7 units totalling 280 gives an average of 40, 2 bundles and 1 leftover unit: 200
                // + 40 = 240, so the discount is 40.
                case DiscountTypes.BundleDiscount:
                    double bundleQty = invoice.Data.Sum(x => x.qty);
                    if (offer.BundleQuantity <= 0)
                        return (false, "Bundle quantity not configured.", 0, 0, false);
                    double bundles = Math.Floor(bundleQty / offer.BundleQuantity);
                    if (bundles < 1)
                        return (false, $"Need {offer.BundleQuantity} items for bundle price (cart qty: {bundleQty}).", 0, 0, false);
                    double unitPrice = bundleQty > 0 ? total / bundleQty : 0;
                    double remainder = bundleQty - bundles * offer.BundleQuantity;
                    double bundleTotal = bundles * offer.BundlePrice + remainder * unitPrice;
                    double bundleDiff = Math.Max(0, total - bundleTotal);
                    if (bundleDiff <= 0) return (false, "Bundle price is not lower than current total.", 0, 0, false);
                    return (true, $"Bundle discount applied: {bundleDiff:N2} off.", 0, bundleDiff, true);

                // Every combo item must appear in the cart by uid. The discount is the current
                // total of the combo lines minus ComboPrice; for example, lines of 60 and 70 with
                // a combo price of 100 give 30.
                case DiscountTypes.ComboOffer:
                    if (offer.ComboItems == null || !offer.ComboItems.Any())
                        return (false, "No combo items configured.", 0, 0, false);
                    var missingCombo = offer.ComboItems.Where(ci => !invoice.Data.Any(d => d.uid == ci.uid)).Select(ci => ci.Items?.Name ?? ci.uid).ToList();
                    if (missingCombo.Any())
                        return (false, "Add " + string.Join(", ", missingCombo) + " to cart for the combo offer.", 0, 0, false);
                    // Uses each line's current total and not TotalBeforeOffers, unlike the other
                    // types, which use the before-offers total.
                    double comboSum = invoice.Data.Where(d => offer.ComboItems.Any(ci => ci.uid == d.uid)).Sum(d => d.total);
                    double comboDiff = Math.Max(0, comboSum - offer.ComboPrice);
                    if (comboDiff <= 0) return (false, "Combo price is not lower than selected items total.", 0, 0, false);
                    return (true, $"Combo offer applied: {comboDiff:N2} off.", 0, comboDiff, true);

                // Counts eligible units, skipping lines already marked free by an offer. For the
                // specific-items variant, only PurchaseItems count; otherwise the offer's scope
                // decides. Whole sets of BuyX earn GetY free units each; for example, Buy 2 Get 1
                // with 5 eligible units gives 2 sets and 2 free units. A valid result carries no
                // amount.
                case DiscountTypes.BuyXGetY:
                case DiscountTypes.BuySpecificItemsGetFreeItems:
                    if (offer.BuyX <= 0 || offer.GetY <= 0)
                        return (false, "Buy X Get Y not configured.", 0, 0, false);
                    double eligibleQty = invoice.Data.Where(x =>
                        !(x.moreDetails != null && x.moreDetails.IsOfferFree)
                        && (offer.DiscountType?.DiscountCode == DiscountTypes.BuySpecificItemsGetFreeItems
                            ? (offer.PurchaseItems?.Any(i => i.uid == x.uid) ?? false)
                            : LineMatchesOfferScope(offer, x)))
                        .Sum(x => x.qty);
                    double bxgySets = Math.Floor(eligibleQty / offer.BuyX);
                    if (bxgySets < 1)
                    {
                        // Computed only when no full set exists, so it is always positive; for
                        // example, BuyX 3 with 1 eligible unit asks for 2 more.
                        double needed = offer.BuyX - eligibleQty;
                        return (false,
                            $"Add {needed} more item(s) to qualify for Buy {offer.BuyX} Get {offer.GetY} Free.",
                            0, 0, false);
                    }

                    double freeCount = bxgySets * offer.GetY;
                    return (true, $"Buy {offer.BuyX} Get {offer.GetY} Free: {freeCount} item(s) added free.", 0, 0, false);

                // Needs totalNeeded units per set, of which freeNeeded are free, so freeNeeded
                // must be smaller. Counts are rounded to integers and each line's quantity is
                // floored. Lines already marked free by this offer are added back, so they still
                // count toward the sets. For example, Buy 3 Get 1 with 5 paid units plus 1
                // assigned free unit gives 6 units, 2 sets and 2 free items.
                case DiscountTypes.BuyNPayHighestX:
                {
                    int totalNeeded = (int)Math.Round(offer.TotalItemCount);
                    int freeNeeded = (int)Math.Round(offer.OfferItemCount);
                    if (totalNeeded <= 0 || freeNeeded <= 0)
                        return (false, "Buy N Get Cheapest Free not configured.", 0, 0, false);
                    if (freeNeeded >= totalNeeded)
                        return (false, "Free item count must be less than total item count.", 0, 0, false);

                    double amt = invoice.Data.Where(x =>
                            !(x.moreDetails != null && x.moreDetails.IsOfferFree)
                            && LineMatchesOfferScope(offer, x))
                        .Sum(x => Math.Floor(x.qty));
                    double assigned = invoice.Data.Where(x =>
                            x.moreDetails != null && x.moreDetails.IsOfferFree
                            && x.moreDetails.OfferSourceId == offer.OfferId)
                        .Sum(x => Math.Floor(x.qty));
                    double totalItems = amt + assigned;
                    int sets = (int)Math.Floor(totalItems / totalNeeded);
                    if (sets < 1)
                    {
                        int needed = totalNeeded - (int)totalItems;
                        return (false, $"Add {needed} more item(s) to qualify for Buy {totalNeeded} Get {freeNeeded} Free.", 0, 0, false);
                    }

                    int freeItems = sets * freeNeeded;
                    return (true, $"Buy {totalNeeded} Get {freeNeeded} Free: {freeItems} item(s) free.", 0, 0, false);
                }

                // The code is trimmed and matched ignoring case. A redeemed code is refused. The
                // discount comes from the offer's DiscountValue and DiscountBy, not from the
                // matched coupon's own fields.
                case DiscountTypes.CouponCode:
                {
                    if (offer.CouponCodes == null || !offer.CouponCodes.Any())
                        return (false, "No coupon codes configured for this offer.", 0, 0, false);
                    if (string.IsNullOrWhiteSpace(couponCode))
                        return (false, "Please enter a coupon code.", 0, 0, false);
                    var coupon = offer.CouponCodes
                        .FirstOrDefault(c => string.Equals(c.CouponCode, couponCode.Trim(), StringComparison.OrdinalIgnoreCase));
                    if (coupon == null)
                        return (false, "Invalid coupon code.", 0, 0, false);
                    if (coupon.IsRedeemed)
                        return (false, "This coupon code has already been redeemed.", 0, 0, false);
                    return ApplySimpleDiscount(offer);
                }

                // The window runs until the configured hour and minute of today; for example, 10
                // and 30 allow the offer until 10:30. The offer's normal start and end dates have
                // already been checked.
                case DiscountTypes.EarlyBird:
                {
                    var endTime = now.Date.AddHours(offer.EarlyBirdEndHour).AddMinutes(offer.EarlyBirdEndMinute);
                    if (now > endTime)
                        return (false, $"Early bird window has closed (valid until {endTime:HH:mm} today).", 0, 0, false);
                    return ApplySimpleDiscount(offer);
                }

                // Has two modes. With a coupon code, the coupon is redeemed for its value on the
                // department items. Without one, the method only previews whether this bill earns
                // a new coupon. Both modes need at least one department and either valid amount
                // ranges or the single LimitAmount.
                case DiscountTypes.GroupCouponDiscount:
                {
                    var depts = GetGroupCouponDepartments(offer);
                    if (depts.Count == 0)
                        return (false, "Group coupon department is not configured.", 0, 0, false);
                    bool hasConfiguredEarnAmounts = offer.TieredDiscounts != null
                        && offer.TieredDiscounts.Any(t => t.Amount > 0 && t.DiscountValue > 0);
                    bool hasLegacyEarnAmounts = offer.LimitAmount > 0;
                    if (!hasConfiguredEarnAmounts && !hasLegacyEarnAmounts)
                        return (false, "Group coupon offer amount / amount ranges are not configured.", 0, 0, false);

                    if (!string.IsNullOrWhiteSpace(couponCode))
                    {
                        if (offer.CouponCodes == null || !offer.CouponCodes.Any())
                            return (false, "No coupon codes configured for this offer.", 0, 0, false);
                        var coupon = offer.CouponCodes.FirstOrDefault(c =>
                            string.Equals(c.CouponCode, couponCode.Trim(), StringComparison.OrdinalIgnoreCase));
                        if (coupon == null)
                            return (false, "Invalid coupon code.", 0, 0, false);
                        // A redeemed code still passes when it is this bill's own claim (see
                        // IsSameBillCouponClaim), so re-evaluating the bill that claimed it does
                        // not refuse it.
                        if (coupon.IsRedeemed && !IsSameBillCouponClaim(offer, couponCode))
                            return (false, "This coupon code has already been redeemed.", 0, 0, false);
                        // Only coupons that carry an expiry are checked; a coupon without one
                        // never expires here.
                        if (coupon.ExpiryDate.HasValue && now > coupon.ExpiryDate.Value)
                            return (false, $"This coupon expired on {coupon.ExpiryDate.Value:dd MMM yyyy HH:mm}.", 0, 0, false);
                        var deptLabelUse = depts.Any(IsAllDepartmentsToken) ? "All" : string.Join(", ", depts);
                        // The departments must have a positive before-offers total from non-free
                        // lines, or the coupon has nothing to discount.
                        if (GetDepartmentItemTotal(invoice, depts) <= 0)
                            return (false, $"Add items from department(s) '{deptLabelUse}' to redeem this coupon.", 0, 0, false);
                        double couponAmount = ResolveGroupCouponOfferAmount(offer, invoice, coupon);
                        if (couponAmount <= 0)
                            return (false, "Calculated offer amount is zero.", 0, 0, false);
                        // The coupon's own mode and value override the offer's; a percent mode
                        // over 100 is turned into a fixed amount by NormalizeGroupCouponAmountBy.
                        string couponAmountBy = NormalizeGroupCouponAmountBy(
                            string.IsNullOrWhiteSpace(coupon.OfferAmountBy)
                                ? offer.LimitAmountBy
                                : coupon.OfferAmountBy,
                            coupon.LimitAmount > 0 ? coupon.LimitAmount : offer.LimitAmount);
                        double couponValue = coupon.LimitAmount > 0 ? coupon.LimitAmount : offer.LimitAmount;
                        // A percentage coupon shows its rate, for example "15.00%"; a fixed coupon
                        // shows the resolved amount. The amount in parentheses is always the
                        // resolved discount.
                        string couponLabel = IsPercent(couponAmountBy) ? $"{couponValue:N2}%" : $"{couponAmount:N2}";
                        return (true, $"Group coupon applied: {couponLabel} off on '{deptLabelUse}' ({couponAmount:N2}).", 0, couponAmount, true);
                    }

                    // The earn preview needs either amount ranges or a minimum purchase to measure
                    // the department total against.
                    if (!hasConfiguredEarnAmounts && offer.MinimumPurchaseValue <= 0)
                        return (false, "Minimum purchase / amount ranges are not configured for this group coupon.", 0, 0, false);
                    // The earning base is the department total minus discounts from coupons
                    // already claimed on this bill for this offer.
                    double departmentTotal = GetDepartmentEarnBase(invoice, offer);
                    int earnCount = GetGroupCouponEarnCount(offer, departmentTotal);
                    var deptLabel = depts.Any(IsAllDepartmentsToken) ? "All" : string.Join(", ", depts);
                    var tierPreview = ResolveGroupCouponTier(offer, departmentTotal);
                    if (earnCount < 1)
                    {
                        // Here tierPreview is null, because a non-null tier always has a positive
                        // Amount and yields a count of 1. The shown need therefore comes from
                        // ResolveMinimumPurchaseUnit, or reads "a configured amount range" when
                        // that is 0.
                        double minUnit = tierPreview?.Amount ?? ResolveMinimumPurchaseUnit(offer, invoice);
                        string amtLabel = minUnit > 0 ? $"{minUnit:N2}" : "a configured amount range";
                        return (false, $"Department(s) '{deptLabel}' total {departmentTotal:N2} — need {amtLabel} for 1 coupon.", 0, 0, false);
                    }

                    // The preview shows the reached tier's value, or the offer's LimitAmount when
                    // no tier was resolved. It is shown with % only when the normalized mode is a
                    // percentage of 100 or less.
                    double displayValue = tierPreview?.DiscountValue ?? offer.LimitAmount;
                    string displayBy = IsPercent(tierPreview != null
                        ? NormalizeGroupCouponAmountBy(tierPreview.DiscountBy, tierPreview.DiscountValue)
                        : NormalizeGroupCouponAmountBy(offer.LimitAmountBy, offer.LimitAmount))
                        ? $"{displayValue:N2}%"
                        : $"{displayValue:N2}";
                    // A valid preview returns no amount and a false flag; EvaluateAllOffers
                    // ignores it on the coupon path and computes 0 on the general path.
                    return (true, $"Eligible for 1 coupon of {displayBy} on save (dept total {departmentTotal:N2}).", 0, 0, false);
                }
            }

            // Reached only for a discount code without a case above.
            return (false, "Unsupported offer type.", 0, 0, false);
        }

        /// <summary>
        /// Reads the offer's JSON, flags the matching code (trimmed, ignoring case) as redeemed,
        /// and writes the JSON back. It returns true when the code was already redeemed or the
        /// update call returns true. It returns false for a bad id or code, invalid JSON, an
        /// unknown code, or any exception.
        /// </summary>
        public static async System.Threading.Tasks.Task<bool> MarkCouponRedeemedAsync(int offerId, string couponCode)
        {
            if (offerId <= 0 || string.IsNullOrWhiteSpace(couponCode)) return false;
            try
            {
                var code = couponCode.Trim();
                var sql = $"SELECT `moredetails` FROM `offers` WHERE `id` = {offerId}";
                string moredetails = "{}";
                // If the query yields several rows, the last one wins; none leaves "{}", which has
                // no codes and returns false.
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(sql, r =>
                    r["moredetails"] is DBNull ? "{}" : r["moredetails"].ToString()))
                {
                    moredetails = row;
                }
                if (!ZendeRixHelper.IsValidJson(moredetails)) return false;
                var md = Newtonsoft.Json.JsonConvert.DeserializeObject<OfferModelMain>(moredetails);
                if (md?.CouponCodes == null) return false;
                var coupon = md.CouponCodes.FirstOrDefault(c =>
                    string.Equals(c.CouponCode, code, StringComparison.OrdinalIgnoreCase));
                if (coupon == null) return false;
                if (coupon.IsRedeemed) return true;
                coupon.IsRedeemed = true;
                // Null and default-valued fields are left out of the stored text, so on the next
                // read they come back as their type defaults.
                var jsonRedeem = Newtonsoft.Json.JsonConvert.SerializeObject(md, new Newtonsoft.Json.JsonSerializerSettings
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                    DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore
                });
                var upd = $"UPDATE `offers` SET `moredetails` = '{PelbeVanDb.MEs(jsonRedeem)}' WHERE `id` = {offerId}";
                return await PelbeVanDb.MySQLWorkAsync(upd);
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Runs on save. For each distinct claimed code, it finds the first active coupon-code or
        /// group offer that holds it, marks it redeemed in memory, persists that, and then updates
        /// any other in-memory offer holding the same code. Codes that match no offer are skipped,
        /// and the result of the persist call is not checked.
        /// </summary>
        public static async System.Threading.Tasks.Task RedeemAppliedCouponOnSaveAsync(InvoiceMainDatas invoice)
        {
            if (invoice == null) return;
            var claimedCodes = GetSessionAppliedCouponCodes(invoice);
            if (claimedCodes.Count == 0) return;

            foreach (var code in claimedCodes.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var offer = invoice.ActiveOffers?.FirstOrDefault(o =>
                    (o.IsCouponCode || o.IsGroupCouponDiscount)
                    && o.CouponCodes != null
                    && o.CouponCodes.Any(c => string.Equals(c.CouponCode, code, StringComparison.OrdinalIgnoreCase)));
                if (offer != null)
                {
                    var couponInModel = offer.CouponCodes?
                        .FirstOrDefault(c => string.Equals(c.CouponCode, code, StringComparison.OrdinalIgnoreCase));
                    if (couponInModel != null)
                        couponInModel.IsRedeemed = true;
                    await MarkCouponRedeemedAsync(offer.OfferId, code);
                    MarkCouponRedeemedInMemory(invoice.ActiveOffers, offer.OfferId, code);
                }
            }
        }

        /// <summary>
        /// Collects the trimmed codes from AppliedCoupons. The single OfferCouponCode is used only
        /// when that list gives none. Duplicates are kept, so callers dedupe.
        /// </summary>
        public static List<string> GetSessionAppliedCouponCodes(InvoiceMainDatas invoice)
        {
            var list = new List<string>();
            if (invoice?.AppliedCoupons != null)
            {
                foreach (var entry in invoice.AppliedCoupons)
                {
                    if (!string.IsNullOrWhiteSpace(entry.CouponCode))
                        list.Add(entry.CouponCode.Trim());
                }
            }

            if (list.Count == 0 && !string.IsNullOrWhiteSpace(invoice?.OfferCouponCode))
                list.Add(invoice.OfferCouponCode.Trim());
            return list;
        }

        /// <summary>
        /// The filter passes any offer that has a coupon list, whatever its id, so every offer
        /// holding the code is updated, not only the one named by offerId.
        /// </summary>
        public static void MarkCouponRedeemedInMemory(IEnumerable<OfferModelMain> offers, int offerId, string couponCode)
        {
            if (offers == null || string.IsNullOrWhiteSpace(couponCode)) return;
            var code = couponCode.Trim();
            foreach (var o in offers.Where(o => o.OfferId == offerId || o.CouponCodes != null))
            {
                if (o.CouponCodes == null) continue;
                foreach (var c in o.CouponCodes.Where(c => string.Equals(c.CouponCode, code, StringComparison.OrdinalIgnoreCase)))
                    c.IsRedeemed = true;
            }
        }

        /// <summary>
        /// Sums non-free cart lines in the given departments, using TotalBeforeOffers by default or
        /// the current totals when beforeOffers is false. "All" or "*" in the list means every
        /// line. Blank entries are ignored, and an all-blank list gives 0.
        /// </summary>
        public static double GetDepartmentItemTotal(InvoiceMainDatas invoice, IEnumerable<string> departments, bool beforeOffers = true)
        {
            if (invoice?.Data == null || departments == null) return 0;
            var deptList = departments.Where(d => !string.IsNullOrWhiteSpace(d)).ToList();
            if (deptList.Count == 0) return 0;

            var lines = invoice.Data.Where(d => !(d.moreDetails?.IsOfferFree ?? false));
            if (!deptList.Any(IsAllDepartmentsToken))
            {
                var deptSet = new HashSet<string>(deptList, StringComparer.OrdinalIgnoreCase);
                lines = lines.Where(d =>
                {
                    // A line's department comes from the catalog item whose uidx equals the line's
                    // uid. A line with no catalog item gets "", which no non-blank department name
                    // matches.
                    var item = ZendeRix.Models.ItemsModel._itemList.ItemList
                        .FirstOrDefault(i => i.uidx == d.uid);
                    return deptSet.Contains(GetItemDepartmentName(item));
                });
            }

            return beforeOffers ? lines.Sum(d => d.TotalBeforeOffers) : lines.Sum(d => d.total);
        }

        /// <summary>Earning base = dept total minus discounts on coupons claimed for this dept offer.</summary>
        public static double GetDepartmentEarnBase(InvoiceMainDatas invoice, OfferModelMain offer)
        {
            // Coupon discounts claimed on this bill are subtracted when their offer id matches or
            // their code belongs to this offer. For example, a 500 department total with a 50.00
            // claimed coupon earns on 450. The result never goes below 0.
            var depts = GetGroupCouponDepartments(offer);
            double raw = GetDepartmentItemTotal(invoice, depts);
            if (raw <= 0 || invoice == null) return 0;

            double claimDiscount = 0;
            if (invoice.AppliedCoupons != null)
            {
                foreach (var c in invoice.AppliedCoupons)
                {
                    if (c == null || c.DiscountAmount <= 0) continue;
                    if (c.OfferId != offer.OfferId && !HasCouponCode(offer, c.CouponCode))
                        continue;
                    claimDiscount += c.DiscountAmount;
                }
            }

            return Math.Max(0, raw - claimDiscount);
        }

        /// <summary>
        /// A blank department becomes an empty list, which gives a total of 0.
        /// </summary>
        public static double GetDepartmentItemTotal(InvoiceMainDatas invoice, string department)
            => GetDepartmentItemTotal(invoice, string.IsNullOrWhiteSpace(department)
                ? Array.Empty<string>() : new[] { department });

        /// <summary>
        /// Both tokens are matched ignoring case, so "all" and "ALL" also mean every department.
        /// </summary>
        public static bool IsAllDepartmentsToken(string value)
            => !string.IsNullOrWhiteSpace(value)
               && (value.Equals("All", StringComparison.OrdinalIgnoreCase)
                   || value.Equals("*", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Offer ids that are set as "Next Offer" of any active group-coupon offer.
        /// </summary>
        public static HashSet<int> GetGatedNextOfferIds(IEnumerable<OfferModelMain> offers)
        {
            var result = new HashSet<int>();
            if (offers == null) return result;
            // Only active group-coupon offers with a positive NextOfferId count, so an inactive
            // source releases its gate.
            foreach (var source in offers.Where(o =>
                         o.IsGroupCouponDiscount && o.IsActive && o.NextOfferId > 0))
            {
                result.Add(source.NextOfferId);
            }

            return result;
        }

        /// <summary>
        /// Discount types that are currently gated as "Next Offer" of any active
        /// group-coupon offer that uses a Discount-Type as its next-offer target.
        /// </summary>
        public static HashSet<ZendeRix.Constants.DiscountTypes> GetGatedNextOfferTypes(IEnumerable<OfferModelMain> offers)
        {
            var result = new HashSet<ZendeRix.Constants.DiscountTypes>();
            if (offers == null) return result;
            // A source with a positive NextOfferId gates by id only, so its NextDiscountType is
            // ignored here even when set.
            foreach (var source in offers.Where(o =>
                         o.IsGroupCouponDiscount && o.IsActive && o.NextOfferId <= 0
                         && o.NextDiscountType.HasValue))
            {
                result.Add(source.NextDiscountType!.Value);
            }

            return result;
        }

        /// <summary>
        /// Offer ids that qualify their gated Next Offer because the current bill contains
        /// a valid department coupon.
        /// </summary>
        public static HashSet<int> GetUnlockedNextOfferIds(IEnumerable<OfferModelMain> offers,
            InvoiceMainDatas invoice, string paymentMethod = "")
        {
            // Nothing can be unlocked without a code on the bill, so an empty session returns an
            // empty set and every id gate stays closed.
            var result = new HashSet<int>();
            if (offers == null || invoice == null) return result;

            var sessionCodes = GetSessionAppliedCouponCodes(invoice);
            if (sessionCodes.Count == 0) return result;

            // A next offer is unlocked when its source's coupon is claimed on this bill; several
            // sources can unlock the same id.
            foreach (var source in offers.Where(o =>
                         o.IsGroupCouponDiscount && o.IsActive && o.NextOfferId > 0))
            {
                if (IsDeptCouponClaimedOnBill(source, invoice, paymentMethod, sessionCodes))
                    result.Add(source.NextOfferId);
            }

            return result;
        }

        /// <summary>
        /// Discount types whose "Type Offer" gate is unlocked because the current bill
        /// contains a valid department coupon on a next-offer-gated source offer.
        /// </summary>
        public static HashSet<ZendeRix.Constants.DiscountTypes> GetUnlockedNextOfferTypes(
            IEnumerable<OfferModelMain> offers, InvoiceMainDatas invoice, string paymentMethod = "")
        {
            var result = new HashSet<ZendeRix.Constants.DiscountTypes>();
            if (offers == null || invoice == null) return result;

            var sessionCodes = GetSessionAppliedCouponCodes(invoice);
            if (sessionCodes.Count == 0) return result;

            // Same filter as GetGatedNextOfferTypes, so a type can be unlocked only if it was
            // gated by that kind of source.
            foreach (var source in offers.Where(o =>
                         o.IsGroupCouponDiscount && o.IsActive && o.NextOfferId <= 0
                         && o.NextDiscountType.HasValue))
            {
                if (IsDeptCouponClaimedOnBill(source, invoice, paymentMethod, sessionCodes))
                    result.Add(source.NextDiscountType!.Value);
            }

            return result;
        }

        /// <summary>
        /// Tries each bill code that belongs to the offer. A code counts as claimed if the previous
        /// pass left the offer selected, applicable and carrying an amount, or if a fresh
        /// evaluation with that code gives a fixed amount. On the very first pass the flags are
        /// unset, so only the fresh evaluation can unlock.
        /// </summary>
        private static bool IsDeptCouponClaimedOnBill(OfferModelMain offer, InvoiceMainDatas invoice,
            string paymentMethod, IEnumerable<string> sessionCodes)
        {
            foreach (var code in sessionCodes.Where(c => HasCouponCode(offer, c)))
            {
                if (offer.IsSelectedForApply && offer.IsApplicable && offer.ComputedDiscountAmount > 0)
                    return true;
                var (valid, _, _, _, isPercent) = EvaluateOffer(offer, invoice, paymentMethod, code);
                if (valid && isPercent) return true;
            }

            return false;
        }

        /// <summary>
        /// Matches ignoring case but does not trim; callers pass codes already trimmed. A null list
        /// has no codes.
        /// </summary>
        private static bool HasCouponCode(OfferModelMain offer, string code)
        {
            return offer.CouponCodes != null
                   && offer.CouponCodes.Any(c => string.Equals(c.CouponCode, code, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Relies on the flags written by the previous EvaluateAllOffers pass, so its answer
        /// depends on the order of evaluation.
        /// </summary>
        private static bool IsSameBillCouponClaim(OfferModelMain offer, string couponCode)
        {
            if (string.IsNullOrWhiteSpace(couponCode)) return false;
            // Treated as this bill's own claim while the offer is selected and still carries a
            // computed amount.
            return HasCouponCode(offer, couponCode.Trim())
                   && (offer.IsSelectedForApply && offer.ComputedDiscountAmount > 0);
        }
        /// <summary>
        /// Only "percent" or "%" (ignoring case) mean percentage; anything else, including null, is
        /// a fixed amount.
        /// </summary>
        public static bool IsPercent(string by) =>
            string.Equals(by, "percent", StringComparison.OrdinalIgnoreCase)
            || string.Equals(by, "%", StringComparison.OrdinalIgnoreCase);

        /// <summary>Earn-threshold price: legacy flat value, or % of invoice total for percent mode.</summary>
        public static double ResolveMinimumPurchaseUnit(OfferModelMain? offer, InvoiceMainDatas? invoice)
        {
            // No threshold is set when the value is 0 or less. In percent mode the threshold is a
            // share of the invoice's before-offers total; for example, 10 percent of 800 is 80.
            if (offer == null || offer.MinimumPurchaseValue <= 0) return 0;
            if (!IsPercent(offer.MinimumPurchaseBy)) return offer.MinimumPurchaseValue;
            double invoiceTotal = invoice?.TotalSumBeforeOffers ?? 0;
            return invoiceTotal * offer.MinimumPurchaseValue / 100d;
        }

        /// <summary>Coupon discount value when claimed on checkout (Customise Offer Amount).</summary>
        public static double ResolveGroupCouponOfferAmount(OfferModelMain offer, InvoiceMainDatas invoice,
            GiftCouponMd? coupon = null)
        {
            // The coupon's own LimitAmount and OfferAmountBy override the offer's when set. A
            // fixed amount is capped at the department total; for example, 200 against 150 of
            // department items gives 150, and a zero total returns the full 200. A percentage is
            // applied to the department total and rounded to 2 places; for example, 15% of 240
            // gives 36.00. Without departments, the whole invoice's before-offers total is used.
            if (offer == null) return 0;
            double configured = coupon != null && coupon.LimitAmount > 0
                ? coupon.LimitAmount
                : offer.LimitAmount;
            if (configured <= 0) return 0;
            string mode = NormalizeGroupCouponAmountBy(
                coupon != null && !string.IsNullOrWhiteSpace(coupon.OfferAmountBy)
                    ? coupon.OfferAmountBy
                    : (string.IsNullOrWhiteSpace(offer.LimitAmountBy) ? "amount" : offer.LimitAmountBy),
                configured);
            var depts = GetGroupCouponDepartments(offer);
            double deptTotal = depts.Count > 0
                ? GetDepartmentItemTotal(invoice, depts)
                : (invoice?.TotalSumBeforeOffers ?? 0);
            if (!IsPercent(mode))
            {
                if (deptTotal > 0)
                    return Math.Min(configured, deptTotal);
                return configured;
            }
            // NormalizeGroupCouponAmountBy already turns percentages over 100 into amounts; the
            // clamp also keeps negative values at 0.
            double pct = Math.Clamp(configured, 0, 100);
            return Math.Round(deptTotal * pct / 100d, 2);
        }

        /// <summary>
        /// Blank becomes "amount", and a percent mode with a value over 100 becomes "amount"; for
        /// example, ("percent", 150) means 150 off. Otherwise the input is returned with its
        /// original spelling, such as "%".
        /// </summary>
        public static string NormalizeGroupCouponAmountBy(string? by, double value)
        {
            if (string.IsNullOrWhiteSpace(by)) return "amount";
            if (IsPercent(by) && value > 100) return "amount";
            return by;
        }

        /// <summary>Highest amount range the department total reaches (used for preview + earn eligibility).</summary>
        public static TieredDiscount? ResolveGroupCouponTier(OfferModelMain? offer, double departmentTotal)
        {
            // When any valid range exists (positive Amount and value), only ranges are used, even
            // if the total reaches none of them. Otherwise a single range is built from
            // MinimumPurchaseValue and LimitAmount; for example, 500 and 10 percent with a
            // department total of 600 give the range {500, 10, percent}.
            if (offer == null || departmentTotal <= 0) return null;
            if (offer.TieredDiscounts != null
                && offer.TieredDiscounts.Any(t => t.Amount > 0 && t.DiscountValue > 0))
            {
                return offer.TieredDiscounts
                    .Where(t => t.Amount > 0 && t.DiscountValue > 0 && departmentTotal >= t.Amount)
                    .OrderByDescending(t => t.Amount)
                    .FirstOrDefault();
            }

            if (offer.MinimumPurchaseValue > 0 && offer.LimitAmount > 0
                && departmentTotal >= offer.MinimumPurchaseValue)
            {
                return new TieredDiscount
                {
                    Amount = offer.MinimumPurchaseValue,
                    DiscountValue = offer.LimitAmount,
                    DiscountBy = string.IsNullOrWhiteSpace(offer.LimitAmountBy) ? "amount" : offer.LimitAmountBy
                };
            }

            return null;
        }

        /// <summary>
        /// "H" counts exact hours from the purchase moment. Days end at the last tick of a day: a
        /// 1-day coupon ends at the end of the purchase day, and 30 days run through the end of the
        /// 29th day after it. "M" and "Y" end at the end of the same calendar day that many months
        /// or years later. An unknown or null type counts as days, and a duration of 0 or less
        /// becomes 30.
        /// </summary>
        public static DateTime CalculateCouponExpiry(DateTime purchaseDate, int duration, string durationType)
        {
            if (duration <= 0) duration = 30;
            var startOfPurchaseDay = purchaseDate.Date;
            return (durationType ?? "D").ToUpperInvariant() switch
            {
                "H" => purchaseDate.AddHours(duration),
                "M" => startOfPurchaseDay.AddMonths(duration).AddDays(1).AddTicks(-1),
                "Y" => startOfPurchaseDay.AddYears(duration).AddDays(1).AddTicks(-1),
                _   => startOfPurchaseDay.AddDays(duration).AddTicks(-1),
            };
        }

        /// <summary>
        /// Merges the department list with the single department field, ignoring blanks and
        /// case-insensitive duplicates, and keeps the first spelling seen. A null offer gives an
        /// empty list.
        /// </summary>
        public static List<string> GetGroupCouponDepartments(OfferModelMain? offer)
        {
            var list = new List<string>();
            if (offer?.GroupCouponDepartments != null)
            {
                foreach (var dept in offer.GroupCouponDepartments.Where(d => !string.IsNullOrWhiteSpace(d)))
                {
                    if (!list.Contains(dept, StringComparer.OrdinalIgnoreCase))
                        list.Add(dept);
                }
            }

            if (!string.IsNullOrWhiteSpace(offer?.GroupCouponDepartment)
                && !list.Contains(offer!.GroupCouponDepartment, StringComparer.OrdinalIgnoreCase))
            {
                list.Add(offer.GroupCouponDepartment);
            }

            return list;
        }

        private static ObservableCollection<string> MergeGroupCouponDepartments(OfferModelMain? source)
        {
            return new ObservableCollection<string>(GetGroupCouponDepartments(source));
        }

        /// <summary>Always exactly 1 coupon per bill that satisfies the amount range.</summary>
        public static int GetGroupCouponEarnCount(OfferModelMain offer, double departmentTotal)
        {
            // A reached range always has a positive Amount, so the count is 1 whenever
            // ResolveGroupCouponTier finds one and 0 otherwise.
            var tier = ResolveGroupCouponTier(offer, departmentTotal);
            return tier != null && tier.Amount > 0 ? 1 : 0;
        }

        public static int GetGroupCouponEarnCount(OfferModelMain? offer, InvoiceMainDatas? invoice)
        {
            if (offer == null || invoice == null) return 0;
            // Uses the earning base, so coupons already claimed on the bill reduce what counts
            // toward earning.
            return GetGroupCouponEarnCount(offer, GetDepartmentEarnBase(invoice, offer));
        }

        /// <summary>Issues department coupons on bill save and pops up the codes once.</summary>
        public static async System.Threading.Tasks.Task IssueGroupCouponsForInvoiceAsync(InvoiceMainDatas? invoice)
        {
            // Issues at most once per invoice: nothing happens without offers or cart lines, or
            // when coupons are already recorded on the invoice.
            if (invoice?.ActiveOffers == null || !invoice.Data.Any()) return;
            if (invoice.IssuedGroupCoupons != null && invoice.IssuedGroupCoupons.Count > 0) return;

            var issued = new List<IssuedGroupCouponMd>();
            // The invoice date is combined with the current time of day, so hour-based expiry
            // counts from now. An unset date uses the current moment.
            var purchaseDate = invoice.invDate == default ? DateTime.Now : invoice.invDate.Date.Add(DateTime.Now.TimeOfDay);

            // Only group offers that the last evaluation left applicable, selected and not hidden
            // can issue coupons.
            foreach (var offer in invoice.ActiveOffers.Where(o =>
                         o.IsGroupCouponDiscount && o.IsActive && o.IsApplicable && o.IsSelectedForApply && !o.IsHiddenAsNextOffer))
            {
                double deptTotal = GetDepartmentEarnBase(invoice, offer);

                var tier = ResolveGroupCouponTier(offer, deptTotal);
                int earnCount = GetGroupCouponEarnCount(offer, deptTotal);
                if (tier == null || earnCount < 1) continue;

                // The mode is normalized once, so the coupon stores a percentage only when it is
                // 100 or less.
                string earnMode = NormalizeGroupCouponAmountBy(tier.DiscountBy, tier.DiscountValue);
                var expiry = CalculateCouponExpiry(purchaseDate, offer.CouponDuration, offer.CouponDurationType);
                var batchCodes = new List<GiftCouponMd>();
                for (int i = 0; i < earnCount; i++)
                {
                    // Each coupon stores the tier's value, mode and threshold, so a later
                    // redemption through ResolveGroupCouponOfferAmount uses these values and not
                    // the offer's current settings.
                    var code = "SA$" + ZendeRixHelper.RandomString(6, true, true);
                    var model = new GiftCouponMd
                    {
                        CouponCode = code,
                        IsRedeemed = false,
                        IssuedDate = purchaseDate,
                        ExpiryDate = expiry,
                        LimitAmount = tier.DiscountValue,
                        OfferAmountBy = earnMode,
                        TierAmount = tier.Amount
                    };
                    batchCodes.Add(model);
                    // Added to the in-memory offer as well, so HasCouponCode and redemption can
                    // find the new codes in this session without reloading offers.
                    offer.CouponCodes ??= new ObservableCollection<GiftCouponMd>();
                    offer.CouponCodes.Add(model);
                    issued.Add(new IssuedGroupCouponMd
                    {
                        OfferId = offer.OfferId,
                        OfferName = offer.OfferName,
                        CouponCode = code,
                        LimitAmount = tier.DiscountValue,
                        OfferAmountBy = earnMode,
                        IssuedDate = purchaseDate,
                        ExpiryDate = expiry
                    });
                }

                // Each offer's batch is written once its loop finishes, before the next offer is
                // processed.
                await AppendCouponsToOfferAsync(offer.OfferId, batchCodes);
            }

            if (issued.Count == 0) return;

            // Keep the issued codes on the invoice so that later saves do not re-issue them.
            invoice.IssuedGroupCoupons = new ObservableCollection<IssuedGroupCouponMd>(issued);
            var codesText = string.Join(", ", issued.Select(c => c.CouponCode));
            // The codes also go onto the order as one comma-separated string.
            if (invoice.Orderx != null)
            {
                invoice.Orderx.GroupCoupons = codesText;
            }

            MessageBox2.GetService().ShowI($"Group coupon(s) issued for this invoice:\n{codesText}", "Group Coupons");
        }

        /// <summary>
        /// Reads the offer's JSON, appends the new codes, and writes it back with the same
        /// serializer settings as MarkCouponRedeemedAsync. Invalid JSON, a missing row or an
        /// exception leaves the stored codes unchanged without notice. Codes are appended as given,
        /// with no duplicate check here.
        /// </summary>
        private static async System.Threading.Tasks.Task AppendCouponsToOfferAsync(int offerId,
            List<GiftCouponMd> newCodes)
        {
            if (offerId <= 0 || newCodes == null || newCodes.Count == 0) return;
            try
            {
                var selSql = $"SELECT `moredetails` FROM `offers` WHERE `id` = {offerId}";
                string moredetails = "{}";
                await foreach (var row in PelbeVanDb.MySQLStreamAsync(selSql, r =>
                    r["moredetails"] is DBNull ? "{}" : r["moredetails"].ToString()))
                {
                    moredetails = row;
                }
                if (!ZendeRixHelper.IsValidJson(moredetails)) return;
                var md = Newtonsoft.Json.JsonConvert.DeserializeObject<OfferModelMain>(moredetails);
                if (md == null) return;
                md.CouponCodes ??= new ObservableCollection<GiftCouponMd>();
                foreach (var c in newCodes) md.CouponCodes.Add(c);
                var json = Newtonsoft.Json.JsonConvert.SerializeObject(md, new Newtonsoft.Json.JsonSerializerSettings
                {
                    NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
                    DefaultValueHandling = Newtonsoft.Json.DefaultValueHandling.Ignore
                });
                var upd = $"UPDATE `offers` SET `moredetails` = '{PelbeVanDb.MEs(json)}' WHERE `id` = {offerId}";
                await PelbeVanDb.MySQLWorkAsync(upd);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// The total argument is passed as 0 and is never read, so a percentage is turned into an
        /// amount by the caller.
        /// </summary>
        private static (bool, string, double, double, bool) ApplySimpleDiscount(OfferModelMain offer)
            => ApplySimpleDiscount(offer.DiscountValue, offer.DiscountBy, 0);

        private static (bool, string, double, double, bool) ApplySimpleDiscount(double value, string by, double total)
        {
            // Only the exact, case-sensitive "amount" gives a fixed discount. Any other value,
            // including null or "percent", returns the value as a percentage; for example, 10
            // means 10% of the caller's total.
            if (by == "amount")
                return (true, $"Offer applied: {value:N2} off.", 0, value, true);
            return (true, $"Offer applied: {value:N2}% off.", value, 0, false);
        }

        public static async System.Threading.Tasks.Task LoadCustomerOfferUsageAsync(InvoiceMainDatas invoice, IEnumerable<OfferModelMain> offers)
        {
            if (invoice == null) return;
            // The counts are reset before anything else, so counts from a previously selected
            // customer never carry over, even when the method returns early.
            invoice.CustomerOfferUsageByOfferId = new Dictionary<int, int>();

            if (invoice.Customerx == null || !invoice.Customerx.IsCustomerSelected)
                return;

            // Only offers limited to registered customers with a positive usage limit and a saved
            // id are counted, each id once.
            var distinctOfferIds = offers
                .Where(o => o != null && o.IsRegCustOnly && o.UsageLimit > 0 && o.OfferId > 0)
                .Select(o => o.OfferId)
                .Distinct()
                .ToList();
            if (distinctOfferIds.Count == 0) return;

            string cosid = invoice.Customerx.cosid ?? "";
            // The current invoice is excluded so that re-opening a saved bill does not count its
            // own use against the limit.
            string excludeInv = invoice.InvoiceNo ?? "";

            foreach (var offerId in distinctOfferIds)
            {
                int used = await CountCustomerOfferUsageAsync(cosid, offerId, excludeInv);
                invoice.CustomerOfferUsageByOfferId[offerId] = used;
            }
        }

        /// <summary>
        /// Counts the customer's distinct invoices, excluding disabled bills and the given invoice,
        /// that have a line whose JSON refers to the offer. A reference can be the OfferSourceId,
        /// an offerDiscDetails entry with that offerId, or the id inside the comma-separated
        /// discType with spaces removed. A blank customer, a bad id or any exception gives 0.
        /// </summary>
        public static async System.Threading.Tasks.Task<int> CountCustomerOfferUsageAsync(string cosid, int offerId, string excludeInvoiceNo = "")
        {
            if (string.IsNullOrWhiteSpace(cosid) || offerId <= 0) return 0;
            try
            {
                var sql = $@"
SELECT COUNT(*) FROM (
  SELECT s.`InvoiceNo`
  FROM `sales_items` s
  WHERE s.`Cosid` = '{PelbeVanDb.MEs(cosid)}'
    AND s.`BillStatus` != 'Disable'
    AND s.`InvoiceNo` <> '{PelbeVanDb.MEs(excludeInvoiceNo ?? "")}'
    AND JSON_VALID(s.`moredetails`)
    AND (
      CAST(COALESCE(JSON_UNQUOTE(JSON_EXTRACT(s.`moredetails`, '$.OfferSourceId')), '0') AS UNSIGNED) = {offerId}
      OR JSON_CONTAINS(
           COALESCE(JSON_EXTRACT(s.`moredetails`, '$.offerDiscDetails'), JSON_ARRAY()),
           JSON_OBJECT('offerId', {offerId})
         )
      OR FIND_IN_SET(
           '{offerId}',
           REPLACE(COALESCE(JSON_UNQUOTE(JSON_EXTRACT(s.`moredetails`, '$.discType')), ''), ' ', '')
         )
    )
  GROUP BY s.`InvoiceNo`
) t";
                var res = await PelbeVanDb.MySQLStringAsync(sql, "", false);
                // The single scalar result is converted to an int.
                return ZendeRixHelper.ConvertToInt(res);
            }
            catch (Exception) { return 0; }
        }

        public static string GetItemDepartmentName(ItemsMain? item)
        {
            // The selected department's category is preferred, then the item's own category; a
            // null item or no category gives "".
            return item?.SelectedDept?.Category ?? item?.Category ?? "";
        }

        public static bool LineMatchesOfferScope(OfferModelMain offer, InvoiceData? line)
        {
            if (offer == null || line == null) return false;
            var code = offer.ApplicableOn?.ApplicableCode;
            if (string.IsNullOrEmpty(code) || code == "Allitems") return true;

            if (code == "SpecificItems")
            {
                // An empty item or category selection is treated as no restriction, so every line
                // matches.
                if (offer.SelectedItems == null || !offer.SelectedItems.Any()) return true;
                return offer.SelectedItems.Any(si => si.uid == line.uid);
            }

            if (code == "SpecificCategory")
            {
                if (offer.SelectedCategories == null || !offer.SelectedCategories.Any()) return true;
                // "All" or "*" among the categories matches every line without looking up the
                // catalog.
                if (offer.SelectedCategories.Any(IsAllDepartmentsToken)) return true;
                var item = ZendeRix.Models.ItemsModel._itemList.ItemList
                    .FirstOrDefault(i => i.uidx == line.uid);
                var cat = GetItemDepartmentName(item);
                return offer.SelectedCategories.Contains(cat, StringComparer.OrdinalIgnoreCase);
            }

            // Any scope code other than the three handled above matches every line.
            return true;
        }

        private static bool CheckApplicableScope(OfferModelMain offer, InvoiceMainDatas invoice)
        {
            // Needs at least one line in scope; a null cart fails.
            if (invoice?.Data == null) return false;
            return invoice.Data.Any(d => LineMatchesOfferScope(offer, d));
        }

        /// <summary>
        /// Each code here has a case in EvaluateOffer's switch. Offers whose stored code is missing
        /// from this list load with a null type.
        /// </summary>
        private static List<DiscountTypesMd> GetDiscountTypesList() => new()
        {
            new DiscountTypesMd { DiscountCode = DiscountTypes.BuyXGetY },
            new DiscountTypesMd { DiscountCode = DiscountTypes.BuySpecificItemsGetFreeItems },
            new DiscountTypesMd { DiscountCode = DiscountTypes.BundleDiscount },
            new DiscountTypesMd { DiscountCode = DiscountTypes.ComboOffer },
            new DiscountTypesMd { DiscountCode = DiscountTypes.FlatDiscount },
            new DiscountTypesMd { DiscountCode = DiscountTypes.Introductory },
            new DiscountTypesMd { DiscountCode = DiscountTypes.PaymentMethodDiscount },
            new DiscountTypesMd { DiscountCode = DiscountTypes.TieredDiscount },
            new DiscountTypesMd { DiscountCode = DiscountTypes.FlashSale },
            new DiscountTypesMd { DiscountCode = DiscountTypes.SeasonalDiscount },
            new DiscountTypesMd { DiscountCode = DiscountTypes.BulkPurchaseDiscount },
            new DiscountTypesMd { DiscountCode = DiscountTypes.ReferralDiscount },
            new DiscountTypesMd { DiscountCode = DiscountTypes.LoyaltyDiscount },
            new DiscountTypesMd { DiscountCode = DiscountTypes.CouponCode },
            new DiscountTypesMd { DiscountCode = DiscountTypes.EarlyBird},
            new DiscountTypesMd { DiscountCode = DiscountTypes.GroupCouponDiscount},
            new DiscountTypesMd { DiscountCode = DiscountTypes.BuyNPayHighestX},
        };

        /// <summary>
        /// These codes are the ones LineMatchesOfferScope checks; a stored code outside them loads
        /// as null and matches every line.
        /// </summary>
        private static List<DiscountApplicableMd> GetApplicableOnList() => new()
        {
            new DiscountApplicableMd { ApplicableOn = "All Items", ApplicableCode = "Allitems" },
            new DiscountApplicableMd { ApplicableOn = "Specific Items", ApplicableCode = "SpecificItems" },
            new DiscountApplicableMd { ApplicableOn = "Specific Category", ApplicableCode = "SpecificCategory" },
        };

        /// <summary>
        /// Makes <paramref name="count"/> new coupon codes for a coupon-code offer (issued now, expiring
        /// after the offer's coupon duration), keeps them on the offer in memory and appends them to
        /// the offer's stored codes. Returns the codes made (none for a missing or unsaved offer).
        /// </summary>
        public static async Task<List<GiftCouponMd>> GenerateOfferCouponsAsync(OfferModelMain offer, int count)
        {
            // Returns an empty list and writes nothing when the offer is null, unsaved, or asked
            // for zero or fewer codes.
            var codes = new List<GiftCouponMd>();
            if (offer == null || offer.OfferId <= 0 || count <= 0) return codes;
            var now = DateTime.Now;
            var expiry = CalculateCouponExpiry(now, offer.CouponDuration, offer.CouponDurationType);
            // Codes already on the offer are reserved, ignoring case. Add refuses any code drawn
            // again, and the loop keeps drawing until count new unique codes exist.
            var taken = new HashSet<string>((offer.CouponCodes ?? new()).Select(c => c.CouponCode), StringComparer.OrdinalIgnoreCase);
            while (codes.Count < count)
            {
                var code = ZendeRixHelper.RandomString(8, false, true);
                if (!taken.Add(code)) continue;
                codes.Add(new GiftCouponMd
                {
                    CouponCode = code,
                    IsRedeemed = false,
                    IssuedDate = now,
                    ExpiryDate = expiry,
                    LimitAmount = offer.DiscountValue,
                    OfferAmountBy = offer.DiscountBy ?? "amount",
                });
            }
            offer.CouponCodes ??= new System.Collections.ObjectModel.ObservableCollection<GiftCouponMd>();
            foreach (var c in codes) offer.CouponCodes.Add(c);
            // The codes are in memory before the write, so they remain on the offer even if the
            // write fails inside AppendCouponsToOfferAsync.
            await AppendCouponsToOfferAsync(offer.OfferId, codes);
            return codes;
        }
    }
}
