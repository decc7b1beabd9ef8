using ZendeRix.Models;
using ZendeRix.Models.InvetoryModel;
using ZendeRix.Models.ItemsModel;
using ZendeRix.Models.LPO_Dclaration;
using ZendeRix.Models.Sealed;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace ZendeRix.cs
{
    public partial class PelbeVanInventoryHelper
    {
        public async Task<InvetoryList> LoadPurchaseRequisition(string PurchaseReq)
        {
            var _invetorylist = new InvetoryList();
            try
            {
                // The supplier list is loaded only when empty, so the lookup below can resolve
                // names.
                if (SupplierModel._SupplierList?.Supplier == null ||
                    !SupplierModel._SupplierList.Supplier.Any())
                {
                    await SupplierModel._SupplierList.LoadSupplier();
                }

                string sql = "SELECT * FROM purchaserequesition WHERE PurchaseReqNo = '" + MySqlConnector.MySqlHelper.EscapeString(PurchaseReq ?? string.Empty) + "' ";

                await foreach (var order in PelbeVanDb.MySQLStreamAsync(sql,r => new Purchaserequesition
                {
                    Date = r.GetDateTime("Date"),

                    PurchaseReqNo = r.GetString("PurchaseReqNo"),
                    Uid = r.GetString("uid"),
                    Itemname = r.GetString("Itemname"),
                    Qty = r.GetDouble("Qty"),

                    Moredetails = ZendeRixHelper.TryDeserialize<more_details>(
                                        r.IsDBNull("moredetails") ? null : r.GetString("moredetails")) ?? new more_details(),
                    Supplier = PelbeVanDb.SafeStr(r, "Supplier"),
                    SupplierId = PelbeVanDb.SafeStr(r, "SupplierId")
                }))
                {
                    _invetorylist.Date = DateTime.Parse(order.Date.ToString()??"0001-01-01");
                    _invetorylist.PurchaseReqNo = order.PurchaseReqNo ?? string.Empty;
                    _invetorylist.InvNo = order.PurchaseReqNo ?? string.Empty;
                    _invetorylist._invetoryitem.uid = order.Uid ?? string.Empty;
                    _invetorylist._invetoryitem.Itemuid = order.Uid ?? string.Empty;
                    _invetorylist._invetoryitem.NewItemname = order.Itemname ?? string.Empty;
                    _invetorylist._invetoryitem.Qty = ZendeRixHelper.ToDouble(order.Qty.ToString());
                    _invetorylist._invetoryitem.moredetails = order.Moredetails ?? new more_details();

                    // An id in the details wins over the SupplierId column. Only null falls
                    // through, so an empty suppId in the details hides the column value.
                    string lineSupId = order.Moredetails?.suppId ?? order.SupplierId ?? string.Empty;

                    _invetorylist._invetoryitem.SearchItems = false;

                    if (!string.IsNullOrEmpty(lineSupId))
                    {
                        _invetorylist._invetoryitem.SupplierId = lineSupId;
                        // The resolved id is written back so the item and its details agree.
                        _invetorylist._invetoryitem.moredetails.suppId = lineSupId;

                        var sup = SupplierModel._SupplierList?.Supplier?
                            .FirstOrDefault(s => s.SupplierId == lineSupId);

                        // Without a match in the supplier list, the row's own Supplier text is
                        // used.
                        _invetorylist._invetoryitem.Supplier = sup?.Supplier ?? order.Supplier ?? string.Empty;
                    }
                    else if (!string.IsNullOrEmpty(order.Supplier))
                    {
                        _invetorylist._invetoryitem.Supplier = order.Supplier;
                    }

                    // The header takes its supplier id from the first line that has one; later
                    // lines leave it unchanged.
                    if (string.IsNullOrEmpty(_invetorylist.SupplierId) && !string.IsNullOrEmpty(lineSupId))
                    {
                        _invetorylist.SupplierId = lineSupId;
                        _invetorylist.Supplier = _invetorylist._invetoryitem.Supplier ?? order.Supplier ?? string.Empty;
                    }

                    // The working item is reused for every row, so a copy is stored before it is
                    // disposed for the next row.
                    _invetorylist.AddData(_invetorylist._invetoryitem.ShallowCopy());
                    _invetorylist._invetoryitem.Dispose();
                }
                // Blank names are dropped and case is ignored, so "x", "X" and "y" become "x, y",
                // keeping the first spelling.
                var distinctSuppliers = _invetorylist.Data?
                 .Select(x => x.Supplier)
                 .Where(s => !string.IsNullOrWhiteSpace(s))
                 .Distinct(StringComparer.OrdinalIgnoreCase)
                 .ToList();

                // With no named supplier, the header keeps the name set from the first line's id.
                if (distinctSuppliers != null && distinctSuppliers.Count > 0)
                {
                    _invetorylist.Supplier = string.Join(", ", distinctSuppliers);
                }
                _invetorylist.ChengeData();

            }
            catch (Exception ex)
            {
                // The error is shown and swallowed; the caller gets whatever rows were filled
                // before the failure.
                var _MyMessageBox = MessageBox2.GetService();
                _MyMessageBox.Debug(ex.Message, "");

            }
            return _invetorylist;
        }
    }
}
