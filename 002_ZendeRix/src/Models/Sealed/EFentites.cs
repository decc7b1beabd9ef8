/*
 * Declares the database-mapped entity classes for accounting groups, accounts, transactions,
 * agents, batches, brands, categories, sync activity and cheques. Each class carries a Table
 * attribute and each property a Column attribute, so a mapper pairs properties with columns by
 * these strings, not by the C# names. Every class is sealed and every property is init-only, so a
 * row object is filled once through an object initializer and cannot be changed afterwards.
 * Nullable properties let a row tell a missing value apart from zero. Moredetails columns are
 * typed as model classes instead of scalars, so the mapper must convert them.
 */
using DocumentFormat.OpenXml.Wordprocessing;
using ZendeRix.Models;
using static ZendeRix.Models.HrmModel;
using static ZendeRix.Models.InvetoryModel;
using static ZendeRix.Models.ItemsModel;
using ZendeRix.Models.SalesModel;
using System;
using System.ComponentModel.DataAnnotations.Schema;
using System.Dynamic;
using System.Security.Cryptography;
using static ZendeRix.Models.BarcodeModel;

namespace ZendeRix.Models.Sealed
{
    /// <summary>
    /// The Table and Column strings are the real database names, so renaming a C# property is
    /// harmless, but editing an attribute string breaks the mapping for that column.
    /// </summary>
    [Table("accgroupmain")]
    public sealed class Accgroupmain
    {
        [Column("id")]
        public int? Id { get; init; }

        [Column("group")]
        public string? Group { get; init; }

        [Column("mainhead")]
        public string? Mainhead { get; init; }

        [Column("debitorcredit")]
        public string? Debitorcredit { get; init; }

        /// <summary>
        /// CreatedAt and UpdatedAt are non-nullable here and in every class below, so a row built
        /// without them holds DateTime.MinValue rather than null.
        /// </summary>
        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    /// <summary>
    /// Group here is text and Gid is an int?, while Accounts stores its Group and SubGroup as int?,
    /// so matching the two needs a type conversion.
    /// </summary>
    [Table("accgroups")]
    public sealed class Accgroups
    {
        [Column("id")]
        public int? Id { get; init; }

        [Column("Group")]
        public string? Group { get; init; }

        [Column("subGroup")]
        public string? SubGroup { get; init; }

        [Column("Description")]
        public string? Description { get; init; }

        [Column("gid")]
        public int? Gid { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    [Table("accounts")]
    public sealed class Accounts
    {
        /// <summary>
        /// Account ids are strings, unlike the int? ids used by most other entities in this
        /// namespace.
        /// </summary>
        [Column("id")]
        public string? Id { get; init; }

        [Column("AccountName")]
        public string? AccountName { get; init; }

        [Column("Alias")]
        public string? Alias { get; init; }

        [Column("Group")]
        public int? Group { get; init; }

        [Column("subGroup")]
        public int? SubGroup { get; init; }

        [Column("Address")]
        public string? Address { get; init; }

        [Column("Address1")]
        public string? Address1 { get; init; }

        [Column("BankDetails")]
        public string? BankDetails { get; init; }

        /// <summary>
        /// The name Taxble is kept as the column spells it; it is an int?, not a bool.
        /// </summary>
        [Column("taxble")]
        public int? Taxble { get; init; }

        [Column("TaxRegNo")]
        public string? TaxRegNo { get; init; }

        [Column("OpDate")]
        public DateTime? OpDate { get; init; }

        /// <summary>
        /// Opening is nullable, so an account with no opening balance can be told apart from one
        /// that opens at 0.
        /// </summary>
        [Column("Opening")]
        public double? Opening { get; init; }

        [Column("status")]
        public string? Status { get; init; }

        /// <summary>
        /// This column maps to an AccMoreDetailsMd object rather than a scalar, so reading or
        /// writing it depends on the mapper converting that type.
        /// </summary>
        [Column("moredetails")]
        public AccMoreDetailsMd? Moredetails { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    [Table("acctransaction")]
    public sealed class Acctransaction
    {
        [Column("id")]
        public int? Id { get; init; }

        [Column("date")]
        public DateTime? Date { get; init; }

        [Column("Reference")]
        public string? Reference { get; init; }

        /// <summary>
        /// AccountCr and AccountDr are strings, the same type as Accounts.Id; one row carries both
        /// sides with a single Amount.
        /// </summary>
        [Column("AccountCr")]
        public string? AccountCr { get; init; }

        [Column("AccountDr")]
        public string? AccountDr { get; init; }

        [Column("Particular")]
        public string? Particular { get; init; }

        [Column("Type")]
        public string? Type { get; init; }

        [Column("Amount")]
        public double? Amount { get; init; }

        [Column("ref")]
        public string? Ref { get; init; }

        [Column("location")]
        public string? Location { get; init; }

        [Column("ccc")]
        public string? Ccc { get; init; }

        /// <summary>
        /// Chqdate is nullable, so rows with no cheque leave it null.
        /// </summary>
        [Column("chqdate")]
        public DateTime? Chqdate { get; init; }

        [Column("PelbevanRef")]
        public string? PelbevanRef { get; init; }

        [Column("perfix")]
        public string? Perfix { get; init; }

        /// <summary>
        /// Typed as AccTransMoreDetails; like the other Moredetails columns it needs conversion
        /// between the stored value and the object.
        /// </summary>
        [Column("moredetails")]
        public AccTransMoreDetails? Moredetails { get; init; }

        [Column("entryno")]
        public string? Entryno { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    [Table("agent")]
    public sealed class Agent
    {
        /// <summary>
        /// Id is a non-nullable int here, so an Agent built without it holds 0 rather than null.
        /// </summary>
        [Column("id")]
        public int Id { get; init; }

        [Column("agentName")]
        public string? AgentName { get; init; }

        [Column("Address")]
        public string? Address { get; init; }

        [Column("Mob")]
        public string? Mob { get; init; }

        [Column("agentper")]
        public double? Agentper { get; init; }

        [Column("moredetails")]
        public AgentModel.ReferenceModel? Moredetails { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    /// <summary>
    /// Agent is stored as text, while Agent.Id is an int.
    /// </summary>
    [Table("agentac")]
    public sealed class Agentac
    {
        [Column("Agent")]
        public string? Agent { get; init; }

        [Column("commi")]
        public double? Commi { get; init; }

        [Column("commiAmd")]
        public double? CommiAmd { get; init; }

        [Column("id")]
        public int? Id { get; init; }

        [Column("InvoiceNo")]
        public string? InvoiceNo { get; init; }

        [Column("ItemCode")]
        public string? ItemCode { get; init; }

        [Column("ItemName")]
        public string? ItemName { get; init; }

        /// <summary>
        /// The column name new_tablecol is mapped as it stands.
        /// </summary>
        [Column("new_tablecol")]
        public string? NewTablecol { get; init; }

        [Column("payment")]
        public double? Payment { get; init; }

        [Column("qty")]
        public double? Qty { get; init; }

        [Column("TotalAmount")]
        public double? TotalAmount { get; init; }

        [Column("Date")]
        public DateTime? Date { get; init; }

        /// <summary>
        /// Qualified through the imported SalesModel namespace to pick the SalesPointMoredetails
        /// type.
        /// </summary>
        [Column("moredetails")]
        public SalesModel.SalesPointMoredetails? Moredetails { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    [Table("batches")]
    public sealed class Batches
    {
        [Column("id")]
        public int? Id { get; init; }

        [Column("batch_id")]
        public string? BatchId { get; init; }

        [Column("uid")]
        public int? Uid { get; init; }

        [Column("ref_no")]
        public string? RefNo { get; init; }

        [Column("table_name")]
        public string? TableName { get; init; }

        [Column("mode")]
        public string? Mode { get; init; }

        [Column("batchno")]
        public string? Batchno { get; init; }

        /// <summary>
        /// Mfg, Exp and ReminderDate are all optional dates, so batches without expiry tracking
        /// leave them null.
        /// </summary>
        [Column("mfg")]
        public DateTime? Mfg { get; init; }

        [Column("exp")]
        public DateTime? Exp { get; init; }

        [Column("reminder_date")]
        public DateTime? ReminderDate { get; init; }

        /// <summary>
        /// Stock in and out are separate nullable columns; no balance is stored on the row, so a
        /// batch's remaining quantity has to be computed from them, e.g. Stockin 50 and Stockout 12
        /// leave 38.
        /// </summary>
        [Column("stockin")]
        public double? Stockin { get; init; }

        [Column("stockout")]
        public double? Stockout { get; init; }

        [Column("status")]
        public string? Status { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    [Table("brand")]
    public sealed class Brand
    {
        /// <summary>
        /// C# forbids a member named like its enclosing type, so the brand column maps to BrandVal.
        /// </summary>
        [Column("brand")]
        public string? BrandVal { get; init; }

        [Column("company")]
        public string? Company { get; init; }

        [Column("id")]
        public int? Id { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    [Table("category")]
    public sealed class Category
    {
        [Column("id")]
        public int? Id { get; init; }

        [Column("Discount")]
        public double? Discount { get; init; }

        /// <summary>
        /// For the same reason as Brand.BrandVal, the Category column maps to CategoryName.
        /// </summary>
        [Column("Category")]
        public string? CategoryName { get; init; }

        [Column("Aliascat")]
        public string? Aliascat { get; init; }

        [Column("Printer")]
        public string? Printer { get; init; }

        [Column("printer_id")]
        public string? PrinterId { get; init; }

        /// <summary>
        /// Typed as ItemsModel.CategoryMoreDetails, so this column needs conversion to and from
        /// that object.
        /// </summary>
        [Column("moredetails")]
        public ItemsModel.CategoryMoreDetails? Moredetails { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    /// <summary>
    /// Holds one sync record; SyncTime and StatusChange are nullable, so a record can exist before
    /// it is synced or changes status.
    /// </summary>
    [Table("centralsyncactivity")]
    public sealed class Centralsyncactivity
    {
        [Column("id")]
        public int? Id { get; init; }

        [Column("sync_id")]
        public int? SyncId { get; init; }

        [Column("sincamob_id")]
        public string? SincamobId { get; init; }

        [Column("sincamob_name")]
        public string? SincamobName { get; init; }

        [Column("sincamob_branch_id")]
        public string? SincamobBranchId { get; init; }

        [Column("central_sync_id")]
        public string? CentralSyncId { get; init; }

        [Column("central_table")]
        public string? CentralTable { get; init; }

        [Column("sync_mode")]
        public string? SyncMode { get; init; }

        /// <summary>
        /// SyncData is kept as plain text; nothing in this class gives it structure.
        /// </summary>
        [Column("sync_data")]
        public string? SyncData { get; init; }

        [Column("sync_time")]
        public DateTime? SyncTime { get; init; }

        [Column("user")]
        public string? User { get; init; }

        [Column("status")]
        public string? Status { get; init; }

        [Column("status_change")]
        public DateTime? StatusChange { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
    [Table("cheque_managemrnt")]
    public sealed class ChequeManagemrnt
    {
        [Column("id")]
        public int? Id { get; init; }

        [Column("date")]
        public DateTime? Date { get; init; }

        [Column("chequedate")]
        public DateTime? Chequedate { get; init; }

        [Column("chequenumber")]
        public string? Chequenumber { get; init; }

        [Column("narration")]
        public string? Narration { get; init; }

        /// <summary>
        /// Amount is held as a string here, unlike the double? amounts in Acctransaction, so adding
        /// cheque amounts needs parsing first.
        /// </summary>
        [Column("amount")]
        public string? Amount { get; init; }

        [Column("to")]
        public string? To { get; init; }

        [Column("reference")]
        public string? Reference { get; init; }

        [Column("account")]
        public string? Account { get; init; }

        [Column("created_at")]
        public DateTime CreatedAt { get; init; }

        [Column("updated_at")]
        public DateTime UpdatedAt { get; init; }
    }
}
