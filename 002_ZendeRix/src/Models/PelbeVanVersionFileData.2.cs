/*
 * Holds account, connection and feature settings as plain properties, along with read-only members
 * derived from them for WhatsApp mode, e-invoicing, central branches and the server clock offset.
 * The derived members recompute from the stored fields on every read, so they follow any later
 * change to those fields.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.Models
{
    public class PelbeVanVersionFileData
    {
        public int id { get; set; }
        public string Name { get; set; } = string.Empty;
        public string Mobile { get; set; } = "";
        public string api_key { get; set; } = "";
        public string api_secret { get; set; } = "";
        public string db_name { get; set; } = "";
        public string whatsappNumber { get; set; } = "";
        public string email { get; set; } = "";
        public string status { get; set; } = "";
        public string Date { get; set; } = "";
        public string exp_date { get; set; } = "";
        public string Version { get; set; } = "";
        public string pelbevan_system_id { get; set; } = "";
        public string pelbevan_system_idv2 { get; set; } = "";
        public string pelbevan_system_idv3 { get; set; } = "";
        public string pendingFile { get; set; } = "";
        public bool pending { get; set; }
        /// <summary>
        /// 0 - Disabled
        /// 1 - WhatsApp Purchased
        /// 2 - WhatsApp Local
        /// </summary>
        public int whatsapp_prime { get; set; }
        public bool isWhatsAppLocal => whatsapp_prime == 2;
        public bool isWhatsAppPurchased => whatsapp_prime == 1;

        public DateTime? wa_expiry { get; set; }
        /// <summary>
        /// True when no expiry is set or when the expiry is earlier than the local clock.
        /// </summary>
        public bool IsExpired => wa_expiry == null || wa_expiry < DateTime.Now;
        public string einvoice { get; set; } = "";
        /// <summary>
        /// [IND/KSA/""]
        /// </summary>
        public bool einvoiceEnable => !string.IsNullOrEmpty(einvoice);
        /// <summary>
        /// Matches are exact and case-sensitive, so any other non-empty value such as "ind" turns
        /// e-invoicing on with neither country flag set.
        /// </summary>
        public bool einvoiceIND => einvoice == "IND";
        public bool einvoiceKSA => einvoice == "KSA";
        public string einvoice_publickey { get; set; } = "";
        public string dbconfig { get; set; } = "";
        public int? is_additional_node { get; set; }
        public string centraldb { get; set; } = "";
        public string branch_id { get; set; } = "";
        public string groupID { get; set; } = "";

        public int auto_renew { get; set; }
        public List<Models.CentralDashboard.CentralBranchInfo> CentralBranches { get; set; } = new List<Models.CentralDashboard.CentralBranchInfo>();
        /// <summary>
        /// Newtonsoft skips this flag when serializing; the null check covers a list that was
        /// replaced with null after construction or by deserialization.
        /// </summary>
        [JsonIgnore]
        public bool HasCentralBranches => CentralBranches != null && CentralBranches.Count > 0;

        public PackageMenuList menulist { get; set; }

        public string ServerTime { get; set; } = "";
        /// <summary>
        /// Defaults to the local time at creation, not to UTC, and TimeDiff measures against it.
        /// </summary>
        public DateTime LocalUTC { get; set; } = DateTime.Now;
        /// <summary>
        /// Parses ServerTime and adds 330 minutes; for example a parsed 10:00 gives 15:30, and with
        /// LocalUTC at 15:20 TimeDiff is +10 minutes.
        /// </summary>
        public DateTime ServerUTC => PelbeVanHelper1.StringToDate(ServerTime, false).AddMinutes(330);
        public TimeSpan TimeDiff => ServerUTC - LocalUTC;
    }
}
