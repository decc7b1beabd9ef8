namespace ZendeRix.Models
{
    public partial class SettingsModel
    {
        /// <summary>A floor's own print and counter-block flags; when a floor has a rule it replaces the global floor print flags for that floor.</summary>
        public class FloorPrintRule
        {
            public string FloorNo { get; set; } = "";
            public bool AllOrderPrint { get; set; }
            public bool AllOrderPrintPwa { get; set; }
            public bool RunningOrderFloorPrint { get; set; }
            public bool RunningOrderFloorPrintPwa { get; set; }
            public bool CancelOrderFloorPrint { get; set; }
            public bool CancelOrderFloorPrintPwa { get; set; }
            public bool FinalInvoiceFloorPrint { get; set; }
            public bool FinalInvoiceFloorPrintPwa { get; set; }
            public bool PayLaterFloorPrint { get; set; }
            public bool PayLaterFloorPrintPwa { get; set; }
            public bool BlockPayLaterCounterDesktop { get; set; }
            public bool BlockPayLaterCounterPwa { get; set; }
            public bool BlockFinalInvoiceCounterDesktop { get; set; }
            public bool BlockFinalInvoiceCounterPwa { get; set; }
        }
    }
}
