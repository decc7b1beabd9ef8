/*
 * Builds in-memory finance lists from MySQL. ListAccountsModel runs one UNION ALL query over
 * customers, suppliers, ledger accounts and staff. When the configured tax type is VAT or GST, the
 * query also gets virtual tax accounts made from the distinct non-zero rates in sales lines and
 * inventory. Each streamed row goes through AddData, which skips ids already held.
 * ListStatementModel turns one customer's sales invoices into statement lines, and AccBal nets
 * their debits and credits. Both lists grow across loads until Dispose empties them.
 */
using MySqlConnector;
using ZendeRix.cs;
using ZendeRix.Models.Sealed;

namespace ZendeRix.Models
{
    public class FinanceModel
    {
        /// <summary>
        /// Loading appends to Data rather than replacing it, so call Dispose before LoadAccounts to
        /// get a fresh list; the object stays usable after Dispose.
        /// </summary>
        public class ListAccountsModel : IDisposable
        {
            /// <summary>
            /// The ??= guards in AddData and Dispose re-create this list if it has been set to
            /// null.
            /// </summary>
            private List<AccountsModel> Data { get; set; } = [];

            /// <summary>
            /// One account from any source, with every field kept as text except Opening, which
            /// AddData converts to a number.
            /// </summary>
            public class AccountsModel
            {
                public string Id { get; set; }
                public string Name { get; set; }
                public string Mob { get; set; }
                public string Address { get; set; }
                public string UID { get; set; }
                public string TaxNo { get; set; }
                /// <summary>
                /// Source kind set by the query: 'Customer', 'Supplier', 'Account', 'Staff' or
                /// 'VirtualAccount'.
                /// </summary>
                public string SC { get; set; }
                /// <summary>
                /// Fixed per source by the query: customers 1, suppliers 6, staff 2, virtual tax
                /// accounts 8. Only rows from the accounts table carry their own `Group`.
                /// </summary>
                public string GroupID { get; set; }
                /// <summary>
                /// Fixed per source as well: customers 1, suppliers 46, staff 174, virtual tax
                /// accounts 52. Rows from the accounts table use their own `subGroup`.
                /// </summary>
                public string SubGroupID { get; set; }
                public string Status { get; set; }
                /// <summary>
                /// Two-letter source code that pairs with SC: CU, SU, AC, ST or VA.
                /// </summary>
                public string AC { get; set; }
                public double Opening { get; set; }
                /// <summary>
                /// Name of the table the row came from. It is empty for virtual tax accounts, which
                /// have no table of their own.
                /// </summary>
                public string TableName { get; set; }
            }


            /// <summary>
            /// Keeps only the first row seen for each Id, compared as exact strings across all
            /// sources. If a customer and a ledger account both have id "5", whichever row streams
            /// in second is dropped. The check scans the whole list on every add.
            /// </summary>
            public void AddData(FinanceAccountRow _row)
            {
                if ((Data ??= new()).Any(x => x.Id == _row.Id!)) return;

                Data.Add(new AccountsModel
                {
                    Id = _row.Id,
                    Name = _row.Name,
                    Mob = _row.Mob,
                    Address = _row.Address,
                    UID = _row.UID,
                    TaxNo = _row.TaxNo,
                    SC = _row.Sc,
                    GroupID = _row.GroupID,
                    SubGroupID = _row.SubGroupID,
                    Status = _row.Status,
                    AC = _row.AC,
                    Opening = ZendeRixHelper.ToDouble(_row.Opening),
                    TableName = _row.Tablename!
                });
            }

            /// <summary>
            /// Builds the combined query, then streams each row through AddData. Rows are added to
            /// whatever Data already holds.
            /// </summary>
            public async Task LoadAccounts()
            {
                // Stays empty when the tax type is neither "vat" nor "gst", so only the four real
                // sources are queried. Each non-empty value starts with UNION ALL, which lets it
                // be appended straight onto the base query.
                string VGov = "";
                // Creates default government rules if none are set yet. Lower-casing makes the
                // comparison ignore case, so "VAT" and "Vat" both take this branch.
                if ((PelbevanPref._govRules ??= new()).TaxType.ToLower() == "vat")
                {
                    // Adds one output account per distinct non-zero `Vat` rate on sales lines that
                    // are not Disabled, and one input account per distinct non-zero inventory
                    // `Tax`. A rate of 5 gives ids "OPVAT" and "IPVAT" followed by the rate as
                    // MySQL renders it. The column list mirrors the base query so the UNION lines
                    // up.
                    VGov = " UNION ALL SELECT " +
                                        " CONCAT('OPVAT',`Vat`) as 'id', " +
                                        " CONCAT('Output VAT of ',`Vat`,'%') AS 'Name', " +
                                        " '' as 'Mob'," +
                                        "'' AS 'Address'," +
                                        "'' as 'UID'," +
                                        "'' as 'TaxNo'," +
                                        "'VirtualAccount' as 'sc'," +
                                        "'8' AS 'GroupID', " +
                                        "'52' AS 'SubGroupID'," +
                                        "'Active' AS status, " +
                                        "'VA' AS 'AC', " +
                                        "0 AS 'Opening', " +
                                        "'' AS 'tablename' " +
                                    " FROM `sales_items` ss " +
                                    " WHERE `BillStatus`!='Disable' AND `Vat` != 0 " +
                                    " GROUP BY `Vat` " +

                                    " UNION ALL SELECT " +
                                        " CONCAT('IPVAT',`Tax`) as 'id', " +
                                        " CONCAT('Input VAT of ',`Tax`,'%') AS 'Name',  " +
                                        " '' as 'Mob'," +
                                        "'' AS 'Address'," +
                                        "'' as 'UID'," +
                                        "'' as 'TaxNo'," +
                                        "'VirtualAccount' as 'sc'," +
                                        "'8' AS 'GroupID', " +
                                        "'52' AS 'SubGroupID'," +
                                        "'Active' AS status, " +
                                        "'VA' AS 'AC', " +
                                        "0 AS 'Opening',  " +
                                        "'' AS 'tablename' " +
                                    " FROM `inventory` WHERE  `Ref` != 'Disable' AND `Tax` != 0 GROUP BY `Tax` ";
                }
                else if (PelbevanPref._govRules.TaxType.ToLower() == "gst")
                {
                    // Output CGST, SGST and IGST accounts come from their own columns on sales
                    // lines that are not Disabled. Input accounts come from inventory rows that
                    // are neither Disable nor Return, which the VAT branch does not filter out.
                    // Intrastate rows (`intersate` null or 0) split `Tax` in half into CGST and
                    // SGST, so a Tax of 18 yields two accounts with rate 18/2. Interstate rows
                    // give one IGST account at the full rate.
                    VGov = " UNION ALL SELECT " +
                                        "CONCAT('OPCGST',`CGST`) as 'id', " +
                                        "CONCAT('Output CGST of ',`CGST`,'%') AS 'Name', " +
                                        " '' as 'Mob'," +
                                        "'' AS 'Address'," +
                                        "'' as 'UID'," +
                                        "'' as 'TaxNo'," +
                                        "'VirtualAccount' as 'sc',   " +
                                        "'8' AS 'GroupID', " +
                                        "'52' AS 'SubGroupID'," +
                                        "'Active' AS status, " +
                                        "'VA' AS 'AC', " +
                                        "0 AS 'Opening', " +
                                        "'' AS 'tablename' " +
                                    "FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `CGST` != 0  " +
                                    "GROUP BY `CGST` " +

                                    "UNION ALL SELECT  " +
                                        "CONCAT('OPSGST',`SGST`) as 'id', " +
                                        "CONCAT('Output SGST of ',`SGST`,'%') AS 'Name', " +
                                        " '' as 'Mob'," +
                                        "'' AS 'Address'," +
                                        "'' as 'UID'," +
                                        "'' as 'TaxNo'," +
                                        "'VirtualAccount' as 'sc', " +
                                        "'8' AS 'GroupID', " +
                                        "'52' AS 'SubGroupID'," +
                                        "'Active' AS status, " +
                                        "'VA' AS 'AC', " +
                                        "0 AS 'Opening', " +
                                        "'' AS 'tablename' " +
                                    "FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND  `SGST` != 0 " +
                                    "GROUP BY `SGST` " +

                                    "UNION ALL SELECT  " +
                                        "CONCAT('OPIGST',`IGST`) as 'id', " +
                                        "CONCAT('Output IGST of ',`IGST`,'%') AS 'Name', " +
                                        " '' as 'Mob'," +
                                        "'' AS 'Address'," +
                                        "'' as 'UID'," +
                                        "'' as 'TaxNo'," +
                                        "'VirtualAccount' as 'sc', " +
                                        "'8' AS 'GroupID', " +
                                        "'52' AS 'SubGroupID'," +
                                        "'Active' AS status, " +
                                        "'VA' AS 'AC', " +
                                        "0 AS 'Opening', " +
                                        "'' AS 'tablename' " +
                                    "FROM `sales_items` ss WHERE `BillStatus`!='Disable' AND `IGST` != 0 " +
                                    "GROUP BY `IGST` " +

                                    "UNION ALL SELECT " +
                                        "CONCAT('IPCGST',`Tax`/2) as 'id', " +
                                        "CONCAT('Input CGST of ',`Tax`/2,'%') AS 'Name', " +
                                        " '' as 'Mob'," +
                                        "'' AS 'Address'," +
                                        "'' as 'UID'," +
                                        "'' as 'TaxNo'," +
                                        "'VirtualAccount' as 'sc', " +
                                        "'8' AS 'GroupID', " +
                                        "'52' AS 'SubGroupID', " +
                                        "'Active' AS status, " +
                                        "'VA' AS 'AC', " +
                                        "0 AS 'Opening', " +
                                        "'' AS 'tablename' " +
                                    "FROM `inventory` WHERE  `Ref` != 'Disable' AND `Ref` !='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +

                                    "UNION ALL SELECT  " +
                                        "CONCAT('IPSGST',`Tax`/2) as 'id', " +
                                        "CONCAT('Input SGST of ',`Tax`/2,'%') AS 'Name', " +
                                        " '' as 'Mob'," +
                                        "'' AS 'Address'," +
                                        "'' as 'UID'," +
                                        "'' as 'TaxNo'," +
                                        "'VirtualAccount' as 'sc', " +
                                        "'8' AS 'GroupID', " +
                                        "'52' AS 'SubGroupID', " +
                                        "'Active' AS status, " +
                                        "'VA' AS 'AC', " +
                                        "0 AS 'Opening', " +
                                        "'' AS 'tablename' " +
                                    "FROM `inventory` WHERE  `Ref` != 'Disable' AND `Ref` !='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) = 0 GROUP BY `Tax` " +

                                    "UNION ALL SELECT " +
                                        "CONCAT('IPIGST',`Tax`) as 'id', " +
                                        "CONCAT('Input IGST of ',`Tax`,'%') AS 'Name', " +
                                        " '' as 'Mob'," +
                                        "'' AS 'Address'," +
                                        "'' as 'UID'," +
                                        "'' as 'TaxNo'," +
                                        "'VirtualAccount' as 'sc', " +
                                        "'8' AS 'GroupID', " +
                                        "'52' AS 'SubGroupID', " +
                                        "'Active' AS status, " +
                                        "'VA' AS 'AC', " +
                                        "0 AS 'Opening',  " +
                                        "'' AS 'tablename'  " +
                                    "FROM `inventory` WHERE  `Ref` != 'Disable' AND `Ref` !='Return' AND `Tax` != 0 AND COALESCE(`intersate`,0) != 0 GROUP BY `Tax` ";
                }

                // Every SELECT must give the same thirteen aliases in the same order, because the
                // UNION takes column names from the first SELECT and the reader below looks values
                // up by those names. Customer addresses join place and address with a newline.
                // Suppliers reuse SupplierId as UID. Ledger accounts put `Address1` in Mob. Staff
                // names join first and last name with a space.
                string CollectQues =
                 " SELECT " +
                         "`id`,`Name` " +
                        ",`MobNo` as 'Mob' " +
                        ",CONCAT(`place`,'\\n',`address`) as 'Address' " +
                        ",UID," +
                        "GSTIN as 'TaxNo' " +
                        ",'Customer' as 'sc' " +
                        ",1 AS 'GroupID' " +
                        ",1 AS 'SubGroupID' " +
                        ",status, 'CU' AS 'AC' " +
                        ",`opening` AS 'Opening' " +
                        ",'customer' AS 'tablename' " +
                " FROM customer " +
                " UNION ALL " +
                " SELECT " +
                        " `SupplierId` AS 'id' " +
                        ",`Supplier` AS 'Name' " +
                        ",`SupplierMob` as 'Mob' " +
                        ",`ShopAddress` as 'Address' " +
                        ",`SupplierId` as 'UID'," +
                        "`GST` as 'TaxNo' " +
                        ",'Supplier' as 'sc' " +
                        ",6 AS 'GroupID' " +
                        ",46 AS 'SubGroupID' " +
                        ",status, 'SU' AS 'AC' " +
                        ",`opening` AS 'Opening' " +
                        ",'supplier' AS 'tablename' " +
                " FROM supplier " +

                " UNION ALL " +
                " SELECT " +
                        "`id` " +
                        ",`AccountName` AS 'Name' " +
                        ",`Address1` as 'Mob' " +
                        ",`Address` " +
                        ",`id` as 'UID'," +
                        "`TaxRegNo` as 'TaxNo' " +
                        ",'Account' as 'sc' " +
                        ",`Group` AS 'GroupID' " +
                        ",`subGroup` AS 'SubGroupID' " +
                        ",status, 'AC' AS 'AC' " +
                        ",`Opening` AS 'Opening' " +
                        ",'accounts' AS 'tablename' " +
                " FROM accounts " +
                " UNION ALL " +
                " SELECT " +
                        "`id` " +
                        ",CONCAT(`fname_staff`,' ',`lname_staff`) AS 'Name' " +
                        ",`mob_staff` as 'Mob' " +
                        ",`address_staff` " +
                        ",`idstaff_register` as 'UID'," +
                        "'' as 'TaxNo' " +
                        ",'Staff' as 'sc' " +
                        ",2 AS 'GroupID' " +
                        ",174 AS 'SubGroupID' " +
                        ",status, 'ST' AS 'AC' " +
                        ",`OpeningAmt` AS 'Opening' " +
                        ",'staff_register' AS 'tablename' " +
                " FROM staff_register " +
                VGov;

                // Streams rows one at a time instead of loading the whole result first. Each
                // column is read by its alias, and a NULL becomes an empty string, so every field
                // of the row is non-null text.
                await foreach (var _row in PelbeVanDb.MySQLStreamAsync(CollectQues, reader => new FinanceAccountRow
                {
                    Id = reader["id"] is DBNull ? "" : reader["id"].ToString() ?? "",
                    Name = reader["Name"] is DBNull ? "" : reader["Name"].ToString() ?? "",
                    Mob = reader["Mob"] is DBNull ? "" : reader["Mob"].ToString() ?? "",
                    Address = reader["Address"] is DBNull ? "" : reader["Address"].ToString() ?? "",
                    UID = reader["UID"] is DBNull ? "" : reader["UID"].ToString() ?? "",
                    TaxNo = reader["TaxNo"] is DBNull ? "" : reader["TaxNo"].ToString() ?? "",
                    Sc = reader["sc"] is DBNull ? "" : reader["sc"].ToString() ?? "",
                    GroupID = reader["GroupID"] is DBNull ? "" : reader["GroupID"].ToString() ?? "",
                    SubGroupID = reader["SubGroupID"] is DBNull ? "" : reader["SubGroupID"].ToString() ?? "",
                    Status = reader["status"] is DBNull ? "" : reader["status"].ToString() ?? "",
                    AC = reader["AC"] is DBNull ? "" : reader["AC"].ToString() ?? "",
                    Opening = reader["Opening"] is DBNull ? "" : reader["Opening"].ToString() ?? "",
                    Tablename = reader["tablename"] is DBNull ? "" : reader["tablename"].ToString() ?? ""
                }))
                {
                    // Rows whose id is already present are dropped here, not in SQL.
                    AddData(_row);
                }
            }

            /// <summary>
            /// Only empties the list; no database resources are held between loads.
            /// </summary>
            public void Dispose()
            {
                (Data ??= new()).Clear();
            }
        }


        /// <summary>
        /// Statement lines for one account, currently filled only from sales invoices. AddData does
        /// not remove duplicates, so loading twice without Dispose lists each invoice twice.
        /// </summary>
        public class ListStatementModel : IDisposable
        {
            public List<StatementModel> Data { get; set; } = [];

            /// <summary>
            /// Net of all lines, because returns carry a negative Credit. A 1000 sale and a 200
            /// return give 1000 + (-200) = 800; an empty list gives 0.
            /// </summary>
            public double AccBal => (Data ??= new()).Sum(x => x.Balance);

            public class StatementModel
            {
                public string Id { get; set; }
                public string AccountName { get; set; }
                /// <summary>
                /// An empty date text becomes DateTime.MinValue (0001-01-01) in AddData.
                /// </summary>
                public DateTime Date { get; set; }
                public string Name { get; set; }
                /// <summary>
                /// Holds the invoice type, such as 'Return'.
                /// </summary>
                public string Details { get; set; }
                /// <summary>
                /// Order remarks from the joined moredetails row; empty when there is no such row.
                /// </summary>
                public string Naration { get; set; }
                public string InvNo { get; set; }
                public double Debit { get; set; }
                public double Credit { get; set; }
                /// <summary>
                /// Adds instead of subtracting, because LoadSales already stores return credits as
                /// negative values.
                /// </summary>
                public double Balance => Debit + Credit;
                public string TableName { get; set; }
                /// <summary>
                /// Always empty for sales lines.
                /// </summary>
                public string BankDate { get; set; }
                public string CCC { get; set; }
                /// <summary>
                /// Id of the invoice's first sales line, the same value as Id.
                /// </summary>
                public string Trnx { get; set; }
                /// <summary>
                /// Always empty for sales lines.
                /// </summary>
                public string XRef { get; set; }
            }

            public void AddData(StatementQueryRow _row)
            {
                (Data ??= new()).Add(new StatementModel
                {
                    Id = _row.Id,
                    AccountName = _row.AccountName,
                    Date = DateTime.Parse(_row.Date == "" ? "0001-01-01" : _row.Date!),
                    Name = _row.Name,
                    Details = _row.Details,
                    Naration = _row.Naration,
                    InvNo = _row.InvNo,
                    Debit = ZendeRixHelper.ToDouble(_row.Debit),
                    Credit = ZendeRixHelper.ToDouble(_row.Credit),
                    TableName = _row.Tablename!,
                    BankDate = _row.BankDate,
                    CCC = _row.CCC,
                    Trnx = _row.Trnx,
                    XRef = _row.XRef
                });
            }

            /// <summary>
            /// Appends to Data without clearing it first.
            /// </summary>
            public async Task LoadData(string _accId)
            {
                await LoadSales(_accId);
            }

            /// <summary>
            /// Matches sales lines whose `Cosid` equals the given id. Grouping by both invoice
            /// number and type means a sale and a return with the same InvoiceNo appear as two
            /// separate statement lines.
            /// </summary>
            private async Task LoadSales(string id)
            {
                // The inner query collapses sales lines to one row per invoice number and type for
                // this customer, skipping Disabled bills: its first line id and date, the customer
                // name, the payment method and the lines' total. A sale is a debit, a return a
                // negative credit. The left join keeps invoices with no moredetails row, whose
                // remarks then come back empty. A null id is treated as an empty string before
                // escaping.
                string ques = "SELECT s.`id`, s.`CosName` AS 'AccountName', s.`Date`, s.`CosName` AS 'Name', s.`invoicetype` AS 'Details', " +
                    "COALESCE(m.`MoreDetails`->>'$.Orderx.Remarks', '') AS 'Naration', s.`InvoiceNo` AS 'InvNo', " +
                    "IF(s.`invoicetype` = 'Return', 0, s.`GTotal`) AS 'Debit', IF(s.`invoicetype` = 'Return', -s.`GTotal`, 0) AS 'Credit', " +
                    "'sales_items' AS 'tablename', '' AS 'BankDate', s.`ccc` AS 'CCC', s.`id` AS 'Trnx', '' AS 'XRef' FROM " +
                    "( SELECT MIN(`id`) AS 'id', MAX(`CosName`) AS 'CosName', MIN(`Date`) AS 'Date', MAX(`ccc`) AS 'ccc', SUM(`GTotal`) AS 'GTotal', `InvoiceNo`, `invoicetype` FROM `sales_items` WHERE `Cosid` = '" + MySqlHelper.EscapeString(id ?? "") + "' AND `BillStatus` != 'Disable' GROUP BY `InvoiceNo`, `invoicetype` ) s " +
                    " LEFT OUTER JOIN `moredetails` m ON m.`RefNo` = s.`InvoiceNo` AND m.`mode` = s.`invoicetype` AND m.`Table` = 'sales_items' ";

                // A NULL column becomes an empty string. The date is turned into text here and
                // parsed back to a DateTime in AddData.
                await foreach (var _row in PelbeVanDb.MySQLStreamAsync(ques, reader => new StatementQueryRow
                {
                    Id = reader["id"] is DBNull ? "" : reader["id"].ToString() ?? "",
                    AccountName = reader["AccountName"] is DBNull ? "" : reader["AccountName"].ToString() ?? "",
                    Date = reader["Date"] is DBNull ? "" : reader["Date"].ToString() ?? "",
                    Name = reader["Name"] is DBNull ? "" : reader["Name"].ToString() ?? "",
                    Details = reader["Details"] is DBNull ? "" : reader["Details"].ToString() ?? "",
                    Naration = reader["Naration"] is DBNull ? "" : reader["Naration"].ToString() ?? "",
                    InvNo = reader["InvNo"] is DBNull ? "" : reader["InvNo"].ToString() ?? "",
                    Debit = reader["Debit"] is DBNull ? "" : reader["Debit"].ToString() ?? "",
                    Credit = reader["Credit"] is DBNull ? "" : reader["Credit"].ToString() ?? "",
                    Tablename = reader["tablename"] is DBNull ? "" : reader["tablename"].ToString() ?? "",
                    BankDate = reader["BankDate"] is DBNull ? "" : reader["BankDate"].ToString() ?? "",
                    CCC = reader["CCC"] is DBNull ? "" : reader["CCC"].ToString() ?? "",
                    Trnx = reader["Trnx"] is DBNull ? "" : reader["Trnx"].ToString() ?? "",
                    XRef = reader["XRef"] is DBNull ? "" : reader["XRef"].ToString() ?? ""
                }))
                {
                    AddData(_row);
                }
            }

            /// <summary>
            /// Empties the list so the next LoadData starts fresh.
            /// </summary>
            public void Dispose()
            {
                (Data ??= new()).Clear();
            }
        }
    }
}
