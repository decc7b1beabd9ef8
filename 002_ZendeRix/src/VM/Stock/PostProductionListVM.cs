/*
 * Holds one production record for a post-production list: batch, dates, quantities, variant
 * fields, quality-check status, packs and ingredients, with read-only properties derived from
 * these. Status checks call PostProductionLineVM helpers. PostProductionListVM reuses
 * ProductionReportVM and turns on its post-production actions.
 */
using System;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;
using System.Collections.Generic;

namespace ZendeRix.VM.Stock
{
    public class ProductionSearchMain
    {
        public string ProductionId { get; set; } = string.Empty;
        public string idx {  get; set; } 
        public string ItemId { get; set; } = string.Empty;
        public string ProductionName { get; set; } = string.Empty;
        public string BatchNo { get; set; } = string.Empty;
        public DateTime ProductionDate { get; set; } = DateTime.MinValue;
        public DateTime? MfgDate { get; set; }
        public DateTime? ExpDate { get; set; }
        public double Quantity { get; set; }
        public double Expense { get; set; }
        public double Cost { get; set; }
        public string VName { get; set; } = string.Empty;
        public int VIdx { get; set; }
        public string VCode { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to true, so a record counts as posted unless set otherwise.
        /// </summary>
        public bool StockPosted { get; set; } = true;
        public bool PendingPostProduction { get; set; }
        public string QualityCheckStatus { get; set; } = string.Empty;
        public List<PostProductionPackModel> TinyPacks { get; set; } = new();
        public List<PreProductionModel> IngredientItems { get; set; } = new();

        public string DisplayQualityCheckStatus => PostProductionLineVM.NormalizeStatus(QualityCheckStatus);
        public bool HasQualityCheckStatus => !string.IsNullOrWhiteSpace(QualityCheckStatus);
        public bool IsQcApproved => PostProductionLineVM.IsApprovedStatus(QualityCheckStatus);
        public bool IsQcPartial => PostProductionLineVM.IsPartialStatus(QualityCheckStatus);
        public bool IsQcRejected => string.Equals(QualityCheckStatus, "Rejected", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Only true for a non-blank status matching none of the other three checks; an empty
        /// status gives false.
        /// </summary>
        public bool IsQcDefault => HasQualityCheckStatus && !IsQcApproved && !IsQcPartial && !IsQcRejected;
        /// <summary>
        /// With VIdx 4, ProductionName "Soap", VName "Red" and VCode "R1", this gives "Soap Red :
        /// R1"; a VIdx of 0 or a blank VName gives just "Soap".
        /// </summary>
        public string ProductNameDisplay => VIdx != 0 && !string.IsNullOrWhiteSpace(VName)
            ? $"{ProductionName} {VName} : {VCode}"
            : ProductionName;
    }
    
    public class PostProductionListVM : ProductionReportVM
    {
        public PostProductionListVM()
        {
            // Sets the inherited flag when the list view model is constructed.
            ShowPostProdActions = true;
        }
    }
}
