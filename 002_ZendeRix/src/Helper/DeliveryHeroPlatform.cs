using System;
using System.Linq;
using ZendeRix.Constants;
using ZendeRix.Models;

namespace ZendeRix.Helper
{
    /// <summary>
    /// One Delivery Hero brand (HungerStation, Talabat): its name, its API host, the integration
    /// access key that must be granted, its settings block and its orders page. The API client is
    /// built once per brand and reads the settings through the platform on every call.
    /// </summary>
    public sealed class DeliveryHeroPlatform
    {
        public static readonly DeliveryHeroPlatform HungerStation = new(
            "HungerStation", "https://hungerstation.partner-api.example", IntegrationAccess.HungerStation,
            () => SettingsModel._PelbevanSet.ecom.hungerStation, item => item.moredetails?.ecom?.HungerStation,
            MenuUri.HungerStationOrders, "HungerStation Orders");

        public static readonly DeliveryHeroPlatform Talabat = new(
            "Talabat", "https://talabat.partner-api.example", IntegrationAccess.Talabat,
            () => SettingsModel._PelbevanSet.ecom.talabat, item => item.moredetails?.ecom?.Talabat,
            MenuUri.TalabatOrders, "Talabat Orders");

        public static readonly DeliveryHeroPlatform[] All = { HungerStation, Talabat };

        private readonly Func<SettingsModel.DeliveryHeroSettings> _settings;
        private DeliveryHeroApi? _api;

        private DeliveryHeroPlatform(string name, string baseUrl, string accessKey,
            Func<SettingsModel.DeliveryHeroSettings> settings, Func<ItemsModel.ItemsMain, ItemsModel.EcomItem?> card,
            MenuUri ordersMenu, string ordersMenuTitle)
        {
            Name = name;
            BaseUrl = baseUrl;
            AccessKey = accessKey;
            _settings = settings;
            OrdersMenu = ordersMenu;
            OrdersMenuTitle = ordersMenuTitle;
            Sync = new DeliveryHeroSync(this, card);
        }

        /// <summary>The brand as shown to the user (the "via" text of its orders).</summary>
        public string Name { get; }

        /// <summary>The brand's API host (no trailing slash).</summary>
        public string BaseUrl { get; }

        /// <summary>The IntegrationAccess key that enables this brand for the customer.</summary>
        public string AccessKey { get; }

        /// <summary>The brand's settings block, read fresh so edits apply at once.</summary>
        public SettingsModel.DeliveryHeroSettings Settings => _settings();

        public DeliveryHeroApi Api => _api ??= new DeliveryHeroApi(this);

        /// <summary>Matching and linking order lines to items, and sending items to the brand's catalog.</summary>
        public DeliveryHeroSync Sync { get; }

        public MenuUri OrdersMenu { get; }
        public string OrdersMenuTitle { get; }

        /// <summary>The brand with that name (case ignored); null when none.</summary>
        public static DeliveryHeroPlatform? ByName(string? name)
            => All.FirstOrDefault(p => string.Equals(p.Name, (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
    }
}
