/*
 * Shows and edits a customer's scalar extra values, which are kept in the moredetails JSON of the
 * customer row. The constructor starts LoadAsync without awaiting it. LoadAsync reads the row,
 * keeps the whole parsed object in _more and turns each scalar entry into a row. The add and
 * remove commands change only Rows. SaveAsync swaps the scalar entries of that same _more for the
 * current rows, writes the JSON back and then calls AttributeUpdated; SaveBtn runs Saved only when
 * the save returns true.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace ZendeRix.VM.Crm
{
    /// <summary>One attribute of a customer: a name and its text value.</summary>
    public partial class CustomerAttributeRow : ObservableObject
    {
        [ObservableProperty] public partial string Name { get; set; } = "";
        [ObservableProperty] public partial string Value { get; set; } = "";
    }

    /// <summary>
    /// The attributes window of a customer (CRM helper OpenAttributeView(id)): the extra named
    /// values kept in the customer's `moredetails` beside the fields the program knows
    /// (CusMoreLis.Values), listed for editing; Save writes them back and marks the attributes
    /// as updated (PelbevanCRMHelper2.AttributeUpdated).
    /// </summary>
    public partial class AttributeViewVM : ObservableObject
    {
        public string CustomerId { get; }
        [ObservableProperty] public partial string CustomerName { get; set; } = "";
        [ObservableProperty] public partial CustomerAttributeRow SelectedRow { get; set; }
        public ObservableCollection<CustomerAttributeRow> Rows { get; } = new();

        /// <summary>Called after a save (the window closes).</summary>
        public Action Saved { get; set; }

        public ICommand AddBtn => new RelayCommand(_ => Rows.Add(new CustomerAttributeRow()));
        public ICommand RemoveBtn => new RelayCommand(_ => { if (SelectedRow != null) Rows.Remove(SelectedRow); });
        public IAsyncCommand SaveBtn => new RelayCommandAsync(async _ => { if (await SaveAsync()) Saved?.Invoke(); });

        /// <summary>
        /// The parsed moredetails from the last load. It is kept whole so that save writes back the
        /// entries the grid does not show.
        /// </summary>
        CusMoreLis _more = new();

        public AttributeViewVM(string id)
        {
            CustomerId = id ?? "";
            // Not awaited, so Rows fills in after construction; load errors are shown by LoadAsync
            // itself.
            _ = LoadAsync();
        }

        public async Task LoadAsync()
        {
            // Cleared before the id check, so an empty id leaves an empty list.
            Rows.Clear();
            if (string.IsNullOrEmpty(CustomerId)) return;
            try
            {
                await foreach (var row in PelbeVanDb.MySQLStreamAsync("SELECT `Name`, `moredetails` FROM `customer` WHERE `id` = @id LIMIT 1;",
                                   r => (Name: r["Name"] is DBNull ? "" : r["Name"].ToString() ?? "",
                                         More: r["moredetails"] is DBNull ? "{}" : r["moredetails"].ToString() ?? "{}"),
                                   "", new Dictionary<string, object?> { ["@id"] = CustomerId }))
                {
                    CustomerName = row.Name;
                    // A NULL column reads as "{}", and JSON that will not parse falls back to an
                    // empty CusMoreLis.
                    _more = ZendeRixHelper.TryDeserialize<CusMoreLis>(row.More) ?? new CusMoreLis();
                }
                // Only JValue entries (text, numbers, booleans) become rows; object and array
                // values stay untouched in _more.
                foreach (var kv in _more.Values.Where(kv => kv.Value is JValue))
                    Rows.Add(new CustomerAttributeRow { Name = kv.Key, Value = kv.Value?.ToString() ?? "" });
            }
            catch (Exception ex) { MessageBox2.GetService().ShowE(ex.Message, "Attributes"); }
        }

        /// <summary>Writes the rows (named ones; the last of a repeated name wins) into the customer's moredetails.</summary>
        public async Task<bool> SaveAsync()
        {
            if (string.IsNullOrEmpty(CustomerId)) return false;
            try
            {
                // The keys are copied into a list first because removing entries from the
                // collection being enumerated would throw.
                foreach (var key in _more.Values.Where(kv => kv.Value is JValue).Select(kv => kv.Key).ToList())
                    _more.Values.Remove(key);
                // Rows with blank names are dropped, and names are trimmed. If two rows are named
                // "A" and " A ", the later row's value is kept. Every value is written back as
                // text.
                foreach (var r in Rows.Where(r => !string.IsNullOrWhiteSpace(r.Name)))
                    _more.Values[r.Name.Trim()] = new JValue(r.Value ?? "");
                string json = JsonConvert.SerializeObject(_more);
                bool ok = await PelbeVanDb.MySQLWorkAsync("UPDATE `customer` SET `moredetails` = @md WHERE `id` = @id;",
                    new Dictionary<string, object?> { ["@md"] = json, ["@id"] = CustomerId });
                // A failed update returns false without a message, and AttributeUpdated is not
                // called.
                if (!ok) return false;
                await PelbevanCRMHelper2.AttributeUpdated();
                return true;
            }
            catch (Exception ex)
            {
                MessageBox2.GetService().ShowE(ex.Message, "Attributes");
                return false;
            }
        }
    }
}
