/*
 * Loads the active offers when constructed and picks the first coupon-code offer, or else the
 * first offer. Coupons mirrors the selected offer's CouponCodes and is refilled on each selection
 * change. GenerateCoupons asks the offers helper for new codes and then refills Coupons from the
 * offer.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;
using System.Collections.ObjectModel;
using static ZendeRix.Models.OffersModel;

namespace ZendeRix.VM
{
    /// <summary>
    /// The offer templates screen (More → Manage offer templates): the active offers, and for a
    /// coupon-code offer its coupon codes; GenerateCoupons makes CouponCount new codes for the
    /// chosen offer and stores them with it.
    /// </summary>
    public partial class OffersTemplatesVM : ObservableObject
    {
        public ObservableCollection<OfferModelMain> Offers { get; } = new();
        public ObservableCollection<GiftCouponMd> Coupons { get; } = new();

        [ObservableProperty] public partial OfferModelMain SelectedOffer { get; set; }
        [ObservableProperty] public partial int CouponCount { get; set; } = 10;
        [ObservableProperty] public partial bool IsLoading { get; set; }

        public OffersTemplatesVM()
        {
            // Not awaited; LoadAsync catches its own errors and sends them only to Debug.
            _ = LoadAsync();
        }

        public async Task LoadAsync()
        {
            IsLoading = true;
            try
            {
                var list = await PelbeVanOffersHelper.GetActiveOffersAsync();
                Offers.Clear();
                foreach (var o in list) Offers.Add(o);
                // Setting SelectedOffer runs OnSelectedOfferChanged, which refills Coupons.
                SelectedOffer = Offers.FirstOrDefault(o => o.IsCouponCode) ?? Offers.FirstOrDefault();
            }
            catch (Exception ex) { MessageBox2.GetService().Debug("OffersTemplatesVM.Load: " + ex.Message, ""); }
            finally { IsLoading = false; }
        }

        partial void OnSelectedOfferChanged(OfferModelMain value) => ShowCoupons();

        void ShowCoupons()
        {
            Coupons.Clear();
            // Reads SelectedOffer, not the changed value; a null offer or null list leaves Coupons
            // empty.
            foreach (var c in SelectedOffer?.CouponCodes ?? new ObservableCollection<GiftCouponMd>()) Coupons.Add(c);
        }

        /// <summary>Makes CouponCount codes for the chosen coupon-code offer.</summary>
        public async void GenerateCoupons()
        {
            // The offer is taken once, so the checks, the generation and the message all use the
            // same offer.
            var offer = SelectedOffer;
            if (offer == null) { MessageBox2.GetService().ShowE("Select an offer first.", "Coupons"); return; }
            if (!offer.IsCouponCode) { MessageBox2.GetService().ShowE("The offer does not use coupon codes.", "Coupons"); return; }
            // A zero or negative count returns without any message.
            if (CouponCount <= 0) return;
            try
            {
                var codes = await PelbeVanOffersHelper.GenerateOfferCouponsAsync(offer, CouponCount);
                // Refills Coupons from the offer's CouponCodes after generation.
                ShowCoupons();
                if (codes.Count > 0) MessageBox2.GetService().ShowS($"{codes.Count} coupon(s) made for {offer.OfferName}.", "Coupons");
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "Coupons"); }
        }
    }
}
