using System.Collections.Generic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    public partial class PelbevanCRMHelper2
    {
        /// <summary>
        /// Saves a complaint from the complaints register: a new row when it has no id, else the
        /// row with its id. The whole complaint goes into moredetails; the customer, status and
        /// date also stand in their own columns for the list queries.
        /// </summary>
        public static async Task<bool> SaveComplaintRegister(vmCustomerComplaints complaint)
        {
            if (complaint == null) return false;
            var parameters = new Dictionary<string, object?>
            {
                ["@cust_id"] = complaint.cusid ?? "",
                ["@cust_name"] = complaint.Customer_names ?? "",
                ["@status"] = complaint.status ?? "",
                ["@dated"] = complaint.Date,
                ["@moredetails"] = JsonConvert.SerializeObject(complaint),
                ["@id"] = complaint.idx ?? ""
            };
            string sql = string.IsNullOrEmpty(complaint.idx)
                ? "INSERT INTO `complaints` (`cust_id`, `cust_name`, `status`, `dated`, `moredetails`) VALUES (@cust_id, @cust_name, @status, @dated, @moredetails);"
                : "UPDATE `complaints` SET `cust_id` = @cust_id, `cust_name` = @cust_name, `status` = @status, `dated` = @dated, `moredetails` = @moredetails WHERE `id` = @id;";
            return await PelbeVanDb.MySQLWorkAsync(sql, parameters, string.IsNullOrEmpty(complaint.idx) ? "Saved" : "Updated");
        }
    }
}
