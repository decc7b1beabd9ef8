using Newtonsoft.Json;
using System;
using System.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// The rights of one role, kept as the `moredetails` JSON of its `powers` row; the logged-in
    /// user's role is PelbevanPref._accessLimit. true = allowed/shown unless the name says otherwise
    /// (Deny..., Hide..., ...Mandatory, ...ShowOnly).
    /// </summary>
    public class UserPowers : IDisposable
    {
        public Sales sales { get; set; } = new();
        public MiscellePower Miscelle { get; set; } = new();
        public StockReportPrev StkRptPrv { get; set; } = new();
        public CrmPower CRM { get; set; } = new();
        public StockPower stock { get; set; } = new();
        public DashPower dash { get; set; } = new();
        public InvPower Inv { get; set; } = new();
        public FinancePower finance { get; set; } = new();
        public TransportPower transport { get; set; } = new();

        /// <summary>May close a shift.</summary>
        [DefaultValue(true)]
        public bool shiftClose { get; set; } = true;

        /// <summary>May open and close the business day.</summary>
        [DefaultValue(true)]
        public bool dayClose { get; set; } = true;

        // Set while the organisation rules window edits the role's closing rights: only roles
        // changed there are written back.
        [JsonIgnore] public bool changesInShift { get; set; }
        [JsonIgnore] public bool changesInDay { get; set; }

        // The `powers` row the rights belong to (its `power` name and `id`).
        [JsonIgnore] public string _power { get; set; } = "";
        [JsonIgnore] public string _id { get; set; } = "";

        public UserPowers ShallowCopy() => (UserPowers)MemberwiseClone();

        /// <summary>Back to the default rights.</summary>
        public void Dispose()
        {
            sales = new();
            Miscelle = new();
            StkRptPrv = new();
            CRM = new();
            stock = new();
            dash = new();
            Inv = new();
            finance = new();
            transport = new();
            shiftClose = true;
            dayClose = true;
            changesInShift = false;
            changesInDay = false;
        }
    }

    /// <summary>Printing and exporting of lists and reports.</summary>
    public class MiscellePower
    {
        [DefaultValue(true)] public bool PrintPower { get; set; } = true;
        [DefaultValue(true)] public bool ExportPower { get; set; } = true;
    }

    public class CrmPower
    {
        /// <summary>Sees only the leads the user is leading, assigned to or agent of.</summary>
        public bool LeadsViewPower { get; set; }
        /// <summary>Customers can be looked at but not changed.</summary>
        public bool CustomerShowOnly { get; set; }
        [DefaultValue(true)] public bool TicketActivityDelete { get; set; } = true;
        [DefaultValue(true)] public bool TicketDisable { get; set; } = true;
    }

    public class StockPower
    {
        [DefaultValue(true)] public bool EditItem { get; set; } = true;
        [DefaultValue(true)] public bool Byproduct { get; set; } = true;
        [DefaultValue(true)] public bool PostProduction { get; set; } = true;
        [DefaultValue(true)] public bool ShowBuyingPrice { get; set; } = true;
        [DefaultValue(true)] public bool ShowGuaranteeWarranty { get; set; } = true;
        /// <summary>Stock entries need a narration.</summary>
        public bool NarrationMandatory { get; set; }
        /// <summary>Stock adjustments are allowed.</summary>
        [DefaultValue(true)] public bool StkAdjstmntBtn { get; set; } = true;
    }

    /// <summary>The dashboard's invoice button and invoice searches.</summary>
    public class DashPower
    {
        [DefaultValue(true)] public bool btnInvoice { get; set; } = true;
        [DefaultValue(true)] public bool invNoSearch { get; set; } = true;
        [DefaultValue(true)] public bool invDateSearch { get; set; } = true;
    }

    public class InvPower
    {
        /// <summary>Sees the profit on purchase (inventory) entries.</summary>
        [DefaultValue(true)] public bool inventoryProf { get; set; } = true;
    }

    public class FinancePower
    {
        /// <summary>Sees the reconciliation (UPI) history of receipts.</summary>
        [DefaultValue(true)] public bool ReconsilationHistory { get; set; } = true;
    }

    /// <summary>Transport work a role is kept from.</summary>
    public class TransportPower
    {
        public bool DenyVehicleEdit { get; set; }
        public bool DenyRateEdit { get; set; }
        public bool DenyCancelTrip { get; set; }
        public bool DenyEditCompletedTrip { get; set; }
        public bool DenySettlement { get; set; }
        public bool HideProfit { get; set; }
    }
}
