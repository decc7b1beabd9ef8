using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        public partial class MSet
        {
            /// <summary>The account statement opens in its classic (flat) view instead of the grouped one.</summary>
            [ObservableProperty] public partial bool ClassicViewAccStatement { get; set; }

            /// <summary>Alert this user when a staff task is assigned to them or falls due.</summary>
            [ObservableProperty] public partial bool TaskAlertsEnabled { get; set; } = true;
            /// <summary>Alert this user when a support ticket assigned to them (or to nobody) is created or updated.</summary>
            [ObservableProperty] public partial bool TicketAlertsEnabled { get; set; } = true;
            /// <summary>Show a toast for events from the phone (PWA) app, for PwaAlertSeconds (1-120, else 5).</summary>
            [ObservableProperty] public partial bool PwaAlertsEnabled { get; set; } = true;
            [ObservableProperty] public partial int PwaAlertSeconds { get; set; } = 5;

            /// <summary>
            /// The invoice types (DeliveryOrderTypes: B2C, B2B, SEZ, Export) delivery orders are
            /// made for, from DeliveryOrderInvoiceTypes ("All" or empty = every type, else a comma list).
            /// </summary>
            public IReadOnlyList<string> DeliveryOrderSelectedTypes()
            {
                var raw = (DeliveryOrderInvoiceTypes ?? "").Trim();
                if (raw == "" || raw.Equals("All", StringComparison.OrdinalIgnoreCase))
                    return Array.Empty<string>();
                return raw.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                    .Select(t => DeliveryOrderTypes.Specific.FirstOrDefault(s => s.Equals(t, StringComparison.OrdinalIgnoreCase)) ?? t)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            /// <summary>A delivery order is made for a bill of this shipment's type: every type when none is selected.</summary>
            public bool DeliveryOrderAppliesTo(Shipment? shipmentx)
            {
                var types = DeliveryOrderSelectedTypes();
                if (types.Count == 0) return true;
                var kind = DeliveryOrderTypes.Classify(shipmentx!);
                return types.Any(t => t.Equals(kind, StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
