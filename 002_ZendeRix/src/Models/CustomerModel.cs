using Newtonsoft.Json;
using ZendeRix.Constants;
using ZendeRix.cs;

namespace ZendeRix.Models
{
    /// <summary>
    /// A customer (`customer` row): name, phone, address, tax number, group, opening balance and
    /// the `moredetails` JSON (CusMoreLis). SaveCustomer stores a new one under the next account
    /// number; UpdateCustomer writes an existing one back.
    /// </summary>
    public class CustomerModel : IDisposable
    {
        public string id { get; set; } = "";
        /// <summary>The row number (`slno`).</summary>
        public int SlNo { get; set; }
        public string Name { get; set; } = "";
        public string MobNo { get; set; } = "";
        public string UID { get; set; } = "";
        public string address { get; set; } = "";
        public string place { get; set; } = "";
        public string code { get; set; } = "";
        public string group { get; set; } = "";
        public string state { get; set; } = "";
        public string statecode { get; set; } = "";
        public string GSTIN { get; set; } = "";
        public double Credit { get; set; }
        public DateTime DueDate { get; set; } = DateTime.Today;
        public string Giftcard { get; set; } = "";
        public double Point { get; set; }
        public double opening { get; set; }
        public DateTime openingDate { get; set; } = DateTime.Today;
        public string status { get; set; } = "Active";
        public CusMoreLis moredetails { get; set; } = new();

        /// <summary>The id as the searches compare it (never null).</summary>
        [JsonIgnore] public string idd => id ?? "";
        [JsonIgnore] public string Phone => MobNo;
        [JsonIgnore] public string Email => moredetails?.cusmores?.email ?? "";
        [JsonIgnore] public bool IsDisable => string.Equals(status, "Disabled", StringComparison.OrdinalIgnoreCase);

        public override string ToString() => Name ?? "";

        private Dictionary<string, object?> DbParameters() => new()
        {
            ["@id"] = id ?? "",
            ["@Name"] = Name ?? "",
            ["@MobNo"] = MobNo ?? "",
            ["@UID"] = UID ?? "",
            ["@address"] = address ?? "",
            ["@place"] = place ?? "",
            ["@code"] = code ?? "",
            ["@group"] = group ?? "",
            ["@state"] = state ?? "",
            ["@statecode"] = statecode ?? "",
            ["@GSTIN"] = GSTIN ?? "",
            ["@Credit"] = Credit,
            ["@DueDate"] = DueDate,
            ["@Giftcard"] = Giftcard ?? "",
            ["@Point"] = Point,
            ["@opening"] = opening,
            ["@openingDate"] = openingDate,
            ["@status"] = string.IsNullOrEmpty(status) ? "Active" : status,
            ["@moredetails"] = JsonConvert.SerializeObject(moredetails ?? new CusMoreLis()),
        };

        /// <summary>Stores a new customer under the next account number; false when it could not be stored.</summary>
        public async Task<bool> SaveCustomer()
        {
            try
            {
                var n = await ZendeRixHelper.GetInvoiceNo(VoucherRefMode.AccNo, true);
                string newId = ZendeRixHelper.ApplyInvoiceNoPrefixSuffix(VoucherRefMode.AccNo, n);
                if (string.IsNullOrEmpty(newId)) return false;
                id = newId;
                bool ok = await PelbeVanDb.MySQLWorkAsync(
                    "INSERT INTO `customer` (`id`,`Name`,`MobNo`,`UID`,`address`,`place`,`code`,`group`,`state`,`statecode`,`GSTIN`,`Credit`,`DueDate`,`Giftcard`,`Point`,`opening`,`openingDate`,`status`,`moredetails`) " +
                    "VALUES (@id,@Name,@MobNo,@UID,@address,@place,@code,@group,@state,@statecode,@GSTIN,@Credit,@DueDate,@Giftcard,@Point,@opening,@openingDate,@status,@moredetails);",
                    DbParameters());
                if (!ok) id = "";
                return ok;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Writes the customer back to its row; false when there is no id or nothing was written.</summary>
        public async Task<bool> UpdateCustomer()
        {
            if (string.IsNullOrEmpty(id)) return false;
            return await PelbeVanDb.MySQLWorkAsync(
                "UPDATE `customer` SET `Name`=@Name, `MobNo`=@MobNo, `UID`=@UID, `address`=@address, `place`=@place, `code`=@code, `group`=@group, " +
                "`state`=@state, `statecode`=@statecode, `GSTIN`=@GSTIN, `Credit`=@Credit, `DueDate`=@DueDate, `Giftcard`=@Giftcard, `Point`=@Point, " +
                "`opening`=@opening, `openingDate`=@openingDate, `status`=@status, `moredetails`=@moredetails WHERE `id`=@id;",
                DbParameters());
        }

        public CustomerModel ShallowCopy()
        {
            var copy = (CustomerModel)MemberwiseClone();
            copy.moredetails = moredetails?.ShallowCopy() ?? new CusMoreLis();
            return copy;
        }

        public void Dispose()
        {
            id = ""; SlNo = 0; Name = ""; MobNo = ""; UID = ""; address = ""; place = ""; code = ""; group = "";
            state = ""; statecode = ""; GSTIN = ""; Credit = 0; Giftcard = ""; Point = 0; opening = 0;
            DueDate = DateTime.Today; openingDate = DateTime.Today; status = "Active";
            moredetails = new CusMoreLis();
        }
    }

    /// <summary>The `moredetails` JSON of a customer. Keys this class does not name are kept as read.</summary>
    public partial class CusMoreLis
    {
        public CusMores cusmores { get; set; } = new();
        /// <summary>The lead row this customer was made from.</summary>
        public string idx { get; set; } = "";
        /// <summary>The customer this one was merged into (set on the merged-away customer).</summary>
        public string MergedtoCusId { get; set; } = "";
        public string MergedtoCusName { get; set; } = "";
        /// <summary>The agent (referrer) who brought the customer.</summary>
        public string refer { get; set; } = "";

        [JsonExtensionData]
        public IDictionary<string, Newtonsoft.Json.Linq.JToken> Values { get; set; } = new Dictionary<string, Newtonsoft.Json.Linq.JToken>();

        public CusMoreLis ShallowCopy()
        {
            var copy = (CusMoreLis)MemberwiseClone();
            copy.cusmores = cusmores?.ShallowCopy() ?? new CusMores();
            copy.Values = new Dictionary<string, Newtonsoft.Json.Linq.JToken>(Values);
            return copy;
        }

        public void Dispose()
        {
            cusmores = new CusMores();
            Values.Clear();
        }
    }

    /// <summary>
    /// A customer's further details: e-mail, pin code, state, route, delivery addresses and
    /// vehicles, and whether invoice-wise settlement is allowed.
    /// </summary>
    public partial class CusMores
    {
        public string email { get; set; } = "";
        public string pincode { get; set; } = "";
        public string State { get; set; } = "";
        public string Rout { get; set; } = "";
        public bool allowInvd { get; set; }
        /// <summary>The customer may buy on credit.</summary>
        public bool creditCustomer { get; set; }
        public string Country { get; set; } = "";
        /// <summary>Taken over from the lead: date of birth, gender, age and profession.</summary>
        public DateTime? dob { get; set; }
        public string Gender { get; set; } = "";
        public string Age { get; set; } = "";
        public string Job { get; set; } = "";
        public List<ShipingDetails> Addr { get; set; } = new();
        public List<VehicleDetails> VehDet { get; set; } = new();

        /// <summary>Screen state of the address picker; not saved.</summary>
        [JsonIgnore] public bool ShownAddonsList { get; set; }
        [JsonIgnore] public string SearchAddons { get; set; } = "";

        public CusMores ShallowCopy()
        {
            var copy = (CusMores)MemberwiseClone();
            copy.Addr = Addr?.Select(a => a.ShallowCopy()).ToList() ?? new List<ShipingDetails>();
            copy.VehDet = VehDet?.Select(v => v.ShallowCopy()).ToList() ?? new List<VehicleDetails>();
            return copy;
        }
    }

    /// <summary>A vehicle of a customer.</summary>
    public class VehicleDetails
    {
        public string VehicleNo { get; set; } = "";
        public VehicleDetails ShallowCopy() => (VehicleDetails)MemberwiseClone();
    }
}
