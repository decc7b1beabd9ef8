using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;

namespace ZendeRix.VM.Finance
{
    /// <summary>
    /// The schema credit note entry (001 Finance/SchemaCreditNoteEntry; MenuUri.SchemaCreditNote and
    /// the schema credit note report): credits a customer with the value of a sales return bill
    /// (`sales_items`, invoicetype 'Return', by its number). Saved as an expense voucher
    /// (ExpenceMainModel) marked Type 'SchemaCreditNote' with the return number as RefNo, which is
    /// what the schema credit note report lists and its delete disables (with the return bill).
    /// </summary>
    public partial class SchemaCreditNoteVM : ObservableObject
    {
        public const string TypeName = "SchemaCreditNote";

        [ObservableProperty] public partial ExpenceMainModel ExpMain { get; set; } = new();
        /// <summary>The sales return bill the note is for.</summary>
        [ObservableProperty] public partial string ReturnNo { get; set; } = "";
        /// <summary>The return bill's total (the note's amount); 0 until a return bill is found.</summary>
        [ObservableProperty] public partial double ReturnAmount { get; set; }
        [ObservableProperty] public partial string ReturnCustomer { get; set; } = "";
        [ObservableProperty] public partial bool IsEdit { get; set; }

        public Action? CloseAction { get; set; }

        public SchemaCreditNoteVM()
        {
            _ = AccountsModel._allAccList.LoadAllAccounts();
        }

        /// <summary>For an edit: the window then calls LoadForEdit with the same number.</summary>
        public SchemaCreditNoteVM(string expenseId)
        {
            IsEdit = !string.IsNullOrWhiteSpace(expenseId);
        }

        /// <summary>Loads the saved note (its voucher, return bill and amount).</summary>
        public async void LoadForEdit(string expenseId)
        {
            await AccountsModel._allAccList.LoadAllAccounts();
            if (string.IsNullOrWhiteSpace(expenseId)) return;
            ExpMain = await ExpenceMainModel.LoadAsync(expenseId);
            IsEdit = true;
            ReturnNo = ExpMain.ExpenceEntry.RefNo;
            await LoadReturnBill(keepAmount: true);
        }

        public IAsyncCommand LoadReturnBtn => new RelayCommandAsync(_ => LoadReturnBill(false), null);

        /// <summary>
        /// Reads the return bill ReturnNo names: its total and customer. The customer becomes the
        /// party unless one is picked already.
        /// </summary>
        public async Task LoadReturnBill(bool keepAmount)
        {
            var no = (ReturnNo ?? "").Trim();
            if (no.Length == 0) return;
            var rows = await PelbeVanDb.MySQLSelectTAsync(
                "SELECT COALESCE(SUM(`GTotal`),0) AS `total`, MAX(`Cosid`) AS `cid`, MAX(`CosName`) AS `cname`, COUNT(*) AS `n` FROM `sales_items` " +
                "WHERE `InvoiceNo` = @no AND `invoicetype` = 'Return' AND `BillStatus` != 'Disable';",
                r => (total: r.SafeDouble("total"), cid: r.SafeStr("cid"), cname: r.SafeStr("cname"), n: r.SafeInt("n")), "",
                new Dictionary<string, object?> { ["@no"] = no });
            var bill = rows.FirstOrDefault();
            if (bill.n == 0)
            {
                ReturnAmount = 0;
                ReturnCustomer = "";
                MessageBox2.GetService().ShowN("No sales return " + no + " found.", "Schema Credit Note");
                return;
            }
            // A saved return total is negative in some bills; the note credits its size.
            ReturnAmount = Math.Abs(bill.total);
            ReturnCustomer = bill.cname;
            if (!keepAmount || ExpMain.ExpenceEntry.Amount <= 0)
                ExpMain.ExpenceEntry.Amount = ReturnAmount;
            if (string.IsNullOrEmpty(ExpMain.ExpenceEntry.Payee) && !string.IsNullOrEmpty(bill.cid))
            {
                var acc = AccountsModel._allAccList.SnapshotUsersList().FirstOrDefault(x => x.id == bill.cid);
                if (acc != null) ExpMain.ExpenceEntry.TempSelectedItem = acc;
            }
        }

        public IAsyncCommand SaveBtn => new RelayCommandAsync(_ => Save(), null);
        public ICommand CloseBtn => new RelayCommand(_ => CloseAction?.Invoke());

        public async Task Save()
        {
            var entry = ExpMain.ExpenceEntry;
            if (ReturnAmount <= 0 || string.IsNullOrWhiteSpace(ReturnNo))
            {
                MessageBox2.GetService().Alert("Enter a sales return number", "", Constants.MessageType.Warning);
                return;
            }
            if (string.IsNullOrEmpty(entry.Payee))
            {
                MessageBox2.GetService().Alert("Please select the customer", "", Constants.MessageType.Warning);
                return;
            }
            if (string.IsNullOrEmpty(entry.Account))
            {
                MessageBox2.GetService().Alert("Please select Account", "", Constants.MessageType.Warning);
                return;
            }
            // Another note for the same return bill is refused.
            var other = await PelbeVanDb.MySQLStringAsync(
                "SELECT COUNT(*) FROM `expence` WHERE `RefNo` = @no AND JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Type')) = 'SchemaCreditNote' " +
                "AND COALESCE(JSON_UNQUOTE(JSON_EXTRACT(`moredetails`, '$.Status')), '') != 'disable' AND `expid` != @exp;",
                new Dictionary<string, object?> { ["@no"] = ReturnNo.Trim(), ["@exp"] = entry.ExpenseId ?? "" });
            if (ZendeRixHelper.ConvertToInt(other) > 0)
            {
                MessageBox2.GetService().Alert("A schema credit note for this return already exists", "", Constants.MessageType.Warning);
                return;
            }
            entry.RefNo = ReturnNo.Trim();
            if (entry.Amount <= 0) entry.Amount = ReturnAmount;
            entry.cosMore ??= new AccTransMoreDetails();
            entry.cosMore.Values["Type"] = JToken.FromObject(TypeName);
            ExpMain.IsCreditNote = false;
            ExpMain.expenceList.Clear();
            await ExpMain.SaveExpense(false);
            CloseAction?.Invoke();
        }
    }
}
