/*
 * Holds one record of customer, version and licence details, together with settings for
 * e-invoicing, WhatsApp and the central dashboard, plus package and add-on menu lists. Most
 * members are plain settable properties with empty-string defaults. The rest are read-only flags
 * and times derived from those values. ServerUTC and TimeDiff turn the ServerTime string into a
 * time offset from LocalUTC, so ServerTime should be set before either is read.
 */
using System;
using System.Collections.Generic;
using ZendeRix.cs;
using ZendeRix.Models.CentralDashboard;
namespace ZendeRix.Models
{
    public class PelbeVanVersionFileData
    {

        public string Name { get; set; } = string.Empty;
        public string Mobile { get; set; } = "";
        public string email { get; set; } = "";
        public string status { get; set; } = "";
        public string Date { get; set; } = "";

        public int id { get; set; }
        public string exp_date { get; set; } = "";
        public string exp_time { get; set; } = "";
        public string exp_timezone { get; set; } = "";
        public string exp_at { get; set; } = "";
        public string Version { get; set; } = "";
        public string pelbevan_system_id { get; set; } = "";
        public string pelbevan_system_idv2 { get; set; } = "";
        public string pelbevan_system_idv3 { get; set; } = "";
        public string pendingFile { get; set; } = "";
        public string einvoice { get; set; } = "";
        public string einvoice_publickey { get; set; } = "";
        /// <summary>
        /// Any non-empty value enables e-invoicing, including values other than "IND" or "KSA".
        /// </summary>
        public bool einvoiceEnable => !string.IsNullOrEmpty(einvoice);
        /// <summary>
        /// The comparison is exact and case-sensitive, so "ind" gives false.
        /// </summary>
        public bool einvoiceIND => einvoice == "IND";
        public bool einvoiceKSA => einvoice == "KSA";

        public string api_key { get; set; } = "";
        public string api_secret { get; set; } = "";
        public bool pending { get; set; }

        public int? is_additional_node { get; set; }
        public int whatsapp_prime { get; set; }
        /// <summary>
        /// A value of 2 marks local and 1 marks purchased; any other value, including the default
        /// 0, makes both flags false.
        /// </summary>
        public bool isWhatsAppLocal => whatsapp_prime == 2;
        public bool isWhatsAppPurchased => whatsapp_prime == 1;
        public DateTime? wa_expiry { get; set; }
        /// <summary>
        /// A null expiry counts as expired. The check uses the local clock rather than UTC.
        /// </summary>
        public bool IsExpired
            => wa_expiry == null || wa_expiry.Value < DateTime.Now;
        // Central Dashboard
        public string db_name { get; set; } = "";
        public string dbconfig { get; set; } = "";
        public string centraldb { get; set; } = "";
        public string branch_id { get; set; } = "";
        public string groupID { get; set; } = "";
        public string whatsappNumber { get; set; } = "";

        public int auto_renew { get; set; }

        public List<CentralBranchInfo> CentralBranches { get; set; } = new List<CentralBranchInfo>();
        /// <summary>
        /// The list is null-checked because its setter accepts null.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public bool HasCentralBranches => CentralBranches != null && CentralBranches.Count > 0;
        /// <summary>
        /// Server UTC datetime calculated from ServerTime (offset of 5:30 hours)
        /// </summary>
        public DateTime ServerUTC
        {
            get
            {
                // 330 minutes are added to the parsed value, so a parsed 10:00 gives 15:30.
                var dt = PelbeVanHelper1.StringToDate(ServerTime, true);
                return dt.AddMinutes(330);
            }
        }

        /// <summary>
        /// Time difference between server and client
        /// </summary>
        public TimeSpan TimeDiff
        {
            get
            {
                // The result is positive when the server is ahead, for example 15:30 minus 15:28
                // gives two minutes. ServerTime is parsed again on every read.
                return ServerUTC - LocalUTC;
            }
        }

        public string ServerTime { get; set; } = "";
        /// <summary>
        /// This defaults to the moment the object was created, so TimeDiff measures from then
        /// unless it is overwritten.
        /// </summary>
        public DateTime LocalUTC { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// There is no initializer, so this may be null.
        /// </summary>
        public PackageMenuList menulist { get; set; }

        public AddonMenuList addon_menulist { get; set; }

    }
}
