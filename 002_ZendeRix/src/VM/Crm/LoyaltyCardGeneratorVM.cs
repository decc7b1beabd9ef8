/*
 * Loads active loyalty cards from the `loyaltycard` table, looks up the names of linked customers
 * with a second query, and groups the cards by batch into BatchGroups. DisplayGroups is rebuilt
 * from BatchGroups whenever the search key changes or data reloads, and it holds the same group
 * objects. Commands bound from the view open the add or edit dialog through the OpenBatchDialog
 * callback, delete a whole batch, print cards through a JSON label template, and link or unlink a
 * card and a customer. Assigning and unassigning write to both `loyaltycard.link_to` and
 * `customer.UID`, then patch static in-memory customer lists to match. The constructor starts
 * LoadAsync without awaiting it, so the collections can stay empty until the first load finishes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using Newtonsoft.Json;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.Models.SalesModel;

namespace ZendeRix.VM.Crm
{
    /// <summary>
    /// Loyalty card batch list, search, print, and customer assignment.
    /// </summary>
    public partial class LoyaltyCardGeneratorVM : ObservableObject
    {
        /// <summary>
        /// Invoked with a null check, so if nothing has set it, adding and editing build a dialog
        /// model but show nothing.
        /// </summary>
        public Action<LoyaltyCardBatchAddVM>? OpenBatchDialog { get; set; }

        /// <summary>
        /// Every group from the last load; the search filter never removes items from here, only
        /// from DisplayGroups.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LoyaltyCardBatchGroupModel> BatchGroups { get; }
            = new System.Collections.ObjectModel.ObservableCollection<LoyaltyCardBatchGroupModel>();

        /// <summary>
        /// The filtered subset shown to the user, built from the same group instances, so card
        /// changes show in both collections.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<LoyaltyCardBatchGroupModel> DisplayGroups { get; }
            = new System.Collections.ObjectModel.ObservableCollection<LoyaltyCardBatchGroupModel>();

        /// <summary>
        /// The toolkit generates the SearchKey property from this field and calls
        /// OnSearchKeyChanged on each change.
        /// </summary>
        [ObservableProperty]
        private string _searchKey = "";

        public LoyaltyCardGeneratorVM()
        {
            // Fire-and-forget: any exception from the first load is not observed here.
            _ = LoadAsync();
        }

        /// <summary>
        /// Each command property builds a new command object every time it is read.
        /// </summary>
        public IAsyncCommand AddBtn =>
            new RelayCommandAsync(_ => OpenAddDialogAsync());

        public IAsyncCommand RefreshBtn =>
            new RelayCommandAsync(_ => LoadAsync());

        /// <summary>
        /// The parameter is cast with as, so a wrong or missing argument becomes null and the
        /// target method returns early.
        /// </summary>
        public IAsyncCommand DeleteBatchBtn =>
            new RelayCommandAsync(async g => await DeleteBatchAsync(g as LoyaltyCardBatchGroupModel));

        public IAsyncCommand PrintBatchBtn =>
            new RelayCommandAsync(async g => await PrintBatchGroupAsync(g as LoyaltyCardBatchGroupModel));

        public IAsyncCommand PrintSelectedBtn =>
            new RelayCommandAsync(async _ => await PrintSelectedAsync());

        public IAsyncCommand AssignCardBtn =>
            new RelayCommandAsync(async card => await AssignCardAsync(card as LoyaltyCardRowModel));

        public IAsyncCommand UnassignCardBtn =>
            new RelayCommandAsync(async card => await UnassignCardAsync(card as LoyaltyCardRowModel));

        /// <summary>
        /// Edit and select-all are synchronous and typed to the group model.
        /// </summary>
        public ICommand EditBatchBtn =>
            new RelayCommand<LoyaltyCardBatchGroupModel>(EditBatchClick);

        public ICommand ToggleSelectAllBtn =>
            new RelayCommand<LoyaltyCardBatchGroupModel>(ToggleSelectAllClick);

        public async Task LoadAsync()
        {
            var rows = new List<LoyaltyCardRowModel>();
            // Only `active` rows are read, newest first, with the id descending as a tiebreak for
            // equal timestamps.
            await foreach (var row in PelbeVanDb.MySQLStreamAsync(
                               "SELECT `id`,`batch`,`loyalty_code`,`link_to`,`status`,`validity_start`,`validity_end`,`validity`,`created_by`,`created_at` " +
                               "FROM `loyaltycard` WHERE `status`='active' ORDER BY `created_at` DESC, `id` DESC;",
                               LoyaltyCardHelper.MapRow))
            {
                rows.Add(row);
            }

            // Collects distinct non-blank customer ids without regard to case, so "C1" and "c1"
            // give one lookup id.
            var customerIds = rows
                .Where(r => !string.IsNullOrWhiteSpace(r.LinkTo))
                .Select(r => r.LinkTo)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (customerIds.Count > 0)
            {
                // Each id is escaped with MEs and quoted; ids A and B give the list 'A','B' for
                // the IN clause.
                string inList = string.Join(",", customerIds.Select(id => "'" + PelbeVanDb.MEs(id) + "'"));
                // Uses the same case-insensitive comparer as the Distinct above, so a card's
                // LinkTo finds its name whatever its casing.
                var customerNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                await foreach (var item in PelbeVanDb.MySQLStreamAsync(
                                   $"SELECT `id`,`Name` FROM `customer` WHERE `id` IN ({inList});",
                                   r => new CustomerNameLookup { Id = r.GetString("id"), Name = r.GetString("Name") }))
                {
                    // Indexer assignment, so a repeated id overwrites the earlier name instead of
                    // throwing.
                    customerNames[item.Id] = item.Name;
                }

                foreach (var card in rows)
                {
                    // Cards whose customer is not found keep the CustomerName that MapRow gave
                    // them.
                    if (customerNames.TryGetValue(card.LinkTo, out string? name))
                        card.CustomerName = name;
                }
            }

            // The groups are rebuilt from fresh row objects, so card selections made before a
            // reload are lost.
            BatchGroups.Clear();
            // GroupBy keeps the order in which batches are first seen, so with rows sorted newest
            // first the newest batch comes first. Inside a group, cards are re-sorted by ascending
            // Id, CreatedAt is the earliest card's time, and CreatedBy comes from the lowest-id
            // card.
            foreach (var group in rows.GroupBy(r => r.Batch))
            {
                var cards = group.OrderBy(c => c.Id).ToList();
                BatchGroups.Add(new LoyaltyCardBatchGroupModel
                {
                    BatchName = group.Key,
                    CreatedAt = cards.Min(c => c.CreatedAt),
                    CreatedBy = cards.First().CreatedBy,
                    Cards = new System.Collections.ObjectModel.ObservableCollection<LoyaltyCardRowModel>(cards)
                });
            }

            // DisplayGroups must be rebuilt here, or it would keep pointing at the group objects
            // that were just cleared.
            RefreshDisplayGroups();
        }

        private void RefreshDisplayGroups()
        {
            DisplayGroups.Clear();
            // A null key is treated as empty and the key is trimmed, so a key of only spaces shows
            // every group.
            string key = (SearchKey ?? "").Trim();

            // A whole group is shown if its batch name, or any card's code or customer name,
            // contains the key, ignoring case. For example, the key "ab" matches a batch named
            // "Lab2", and all of that batch's cards stay in the group.
            var visible = string.IsNullOrEmpty(key)
                ? BatchGroups
                : BatchGroups.Where(g =>
                    g.BatchName.Contains(key, StringComparison.OrdinalIgnoreCase) ||
                    g.Cards.Any(c =>
                        c.LoyaltyCode.Contains(key, StringComparison.OrdinalIgnoreCase) ||
                        c.CustomerName.Contains(key, StringComparison.OrdinalIgnoreCase)));

            foreach (var group in visible)
                DisplayGroups.Add(group);
        }

        /// <summary>
        /// Generated hook, so every keystroke in the search box refilters at once.
        /// </summary>
        partial void OnSearchKeyChanged(string value)
        {
            RefreshDisplayGroups();
        }

        private Task OpenAddDialogAsync()
        {
            // After the dialog saves, the whole list is reloaded from the database.
            var vm = new LoyaltyCardBatchAddVM
            {
                OnSaved = () => _ = LoadAsync()
            };
            OpenBatchDialog?.Invoke(vm);
            return Task.CompletedTask;
        }

        private void EditBatchClick(LoyaltyCardBatchGroupModel? group)
        {
            // A group with no cards cannot be edited.
            if (group == null || group.Cards.Count == 0)
                return;

            // The dialog model is filled from the group before its OnSaved reload hook is set.
            var vm = new LoyaltyCardBatchAddVM();
            vm.LoadFromBatch(group);
            vm.OnSaved = () => _ = LoadAsync();
            OpenBatchDialog?.Invoke(vm);
        }

        private void ToggleSelectAllClick(LoyaltyCardBatchGroupModel? group)
        {
            if (group == null)
                return;

            // The new state is the opposite of the group flag, not of the cards' current states.
            // Only DisplayCards are changed, so cards outside that collection keep their
            // selection.
            bool select = !group.IsAllSelected;
            group.IsAllSelected = select;
            foreach (var c in group.DisplayCards)
                c.IsSelected = select;
        }

        private async Task DeleteBatchAsync(LoyaltyCardBatchGroupModel? group)
        {
            if (group == null || group.Cards.Count == 0)
                return;

            // A batch with any assigned card is refused outright, before the confirmation prompt.
            if (group.AssignedCount > 0)
            {
                MessageBox2.GetService().Alert(
                    "This batch has cards assigned to customers. Unassign them before deleting.",
                    "Loyalty Card",
                    MessageType.Notification);
                return;
            }

            if (await MessageBox2.GetService().ShowMD(
                    $"Delete batch \"{group.BatchName}\" ({group.TotalCount} card(s))?",
                    "Confirm Delete",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            // The same escaped name is used in both statements. The second one removes the batch's
            // `pelbevan_pref` rows, matched on the JSON BatchName field. Rows without that field
            // never match a non-empty name.
            string batch = PelbeVanDb.MEs(group.BatchName);
            // Both deletes go in one MySQLWorkAsync call; when it reports failure, the local
            // collections are left unchanged.
            bool ok = await PelbeVanDb.MySQLWorkAsync(
                $"DELETE FROM `loyaltycard` WHERE `batch`='{batch}'; " +
                $"DELETE FROM `pelbevan_pref` WHERE `mode`='LoyaltyCardBatch' " +
                $"AND COALESCE(`moredetails`->>'$.BatchName','')='{batch}';");

            if (!ok)
                return;

            // The group is removed locally instead of reloading from the database.
            BatchGroups.Remove(group);
            RefreshDisplayGroups();
            MessageBox2.GetService().ShowS("Deleted");
        }

        private async Task PrintBatchGroupAsync(LoyaltyCardBatchGroupModel? group)
        {
            if (group == null)
                return;

            // Prints only the group's selected cards, or every card in the group when none is
            // selected.
            var selected = group.Cards.Where(c => c.IsSelected).ToList();
            await PrintCardsAsync(selected.Count > 0 ? selected : group.Cards.ToList());
        }

        private async Task PrintSelectedAsync()
        {
            // Searches BatchGroups, not DisplayGroups, so selected cards in groups hidden by the
            // search are printed too.
            var selected = BatchGroups
                .SelectMany(g => g.Cards)
                .Where(c => c.IsSelected)
                .ToList();

            if (selected.Count == 0)
            {
                MessageBox2.GetService().Alert(
                    "Select one or more cards to print.",
                    "Loyalty Card",
                    MessageType.Notification);
                return;
            }

            await PrintCardsAsync(selected);
        }

        private async Task PrintCardsAsync(IList<LoyaltyCardRowModel> cards)
        {
            // Reached when a group has no cards, because PrintBatchGroupAsync then passes an empty
            // list.
            if (cards.Count == 0)
            {
                MessageBox2.GetService().Alert(
                    "No cards to print.",
                    "Loyalty Card",
                    MessageType.Notification);
                return;
            }

            try
            {
                // Writes the default template first if it is missing, so GetPrintData has a file
                // to read the first time.
                EnsureLoyaltyCardTemplate();
                // The JSON is normalized before the validity check; a parse error thrown during
                // normalizing is caught below and shown as a print error.
                string printJson = NormalizeLoyaltyCardPrintJson(await PelbeVanPrintHelper.GetPrintData("LoyaltyCard"));
                if (!ZendeRixHelper.IsValidJson(printJson))
                {
                    MessageBox2.GetService().ShowE(
                        "LoyaltyCard.json print template is missing or invalid.",
                        "Loyalty Card");
                    return;
                }

                // Each card becomes one row whose code and id are both the loyalty code, with
                // "Unassigned" used for a blank customer name. The default template's "code" and
                // "name" fields read these values.
                var rows = new System.Collections.ObjectModel.ObservableCollection<LoyaltyCardPrintRow>(
                    cards.Select(c => new LoyaltyCardPrintRow
                    {
                        code = c.LoyaltyCode,
                        id = c.LoyaltyCode,
                        name = string.IsNullOrWhiteSpace(c.CustomerName) ? "Unassigned" : c.CustomerName
                    }));

                // The rows are turned into a DataTable for the barcode print builder, which sends
                // them to the configured barcode printer.
                var dataTable = ZendeRixHelper.ToDataTablex1(rows);
                await PrintBulid.PrintBarcodeDocAll(
                    printJson,
                    SettingsModel._PelbevanSet.BarcodePrinter,
                    dataTable);
            }
            catch (Exception ex)
            {
                // Any failure in template setup, reading or printing ends here as an error
                // message.
                MessageBox2.GetService().ShowE(ex.Message, "Loyalty Card Print");
            }
        }

        private async Task AssignCardAsync(LoyaltyCardRowModel? card)
        {
            if (card == null)
                return;

            // AssignCustomer is the customer picked on the card row itself.
            CustomerModel? customer = card.AssignCustomer;
            if (customer == null || string.IsNullOrWhiteSpace(customer.id))
            {
                MessageBox2.GetService().Alert(
                    $"Select a customer for card {card.LoyaltyCode}.",
                    "Loyalty Card",
                    MessageType.Notification);
                return;
            }

            if (card.IsAssigned)
            {
                MessageBox2.GetService().Alert(
                    "This card is already assigned.",
                    "Loyalty Card",
                    MessageType.Notification);
                return;
            }

            // Applies only to cards with HasValidity: both dates must be set and the current time
            // must fall within them, inclusive. A card that started yesterday and ends tomorrow
            // passes, while one with no end date fails.
            if (card.HasValidity &&
                (!card.ValidityStart.HasValue || !card.ValidityEnd.HasValue ||
                 DateTime.Now < card.ValidityStart.Value || DateTime.Now > card.ValidityEnd.Value))
            {
                MessageBox2.GetService().Alert(
                    $"Card {card.LoyaltyCode} is outside its validity period.",
                    "Loyalty Card",
                    MessageType.Notification);
                return;
            }

            string customerId = customer.id;
            // Reads the customer's current card code to detect a replacement.
            string customerUid = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `UID` FROM `customer` WHERE `id`='{PelbeVanDb.MEs(customerId)}' LIMIT 1;");

            // A confirmation is needed only when the customer already holds a different code; a
            // blank or identical UID passes straight through.
            if (!string.IsNullOrWhiteSpace(customerUid) &&
                !customerUid.Equals(card.LoyaltyCode, StringComparison.OrdinalIgnoreCase))
            {
                if (await MessageBox2.GetService().ShowMD(
                        $"Customer already has loyalty card \"{customerUid}\". Replace with \"{card.LoyaltyCode}\"?",
                        "Replace Loyalty Card",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
            }

            // Blocks the assignment if any other customer already carries this code as UID.
            string? otherOwner = await PelbeVanDb.MySQLStringAsync(
                $"SELECT `Name` FROM `customer` WHERE `UID`='{PelbeVanDb.MEs(card.LoyaltyCode)}' " +
                $"AND `id`!='{PelbeVanDb.MEs(customerId)}' LIMIT 1;");

            if (!string.IsNullOrWhiteSpace(otherOwner))
            {
                MessageBox2.GetService().Alert(
                    $"Card {card.LoyaltyCode} is already assigned to {otherOwner}.",
                    "Loyalty Card",
                    MessageType.Notification);
                return;
            }

            // The card's numeric Id is written into the SQL unquoted. The card link and the
            // customer UID are updated in the same call.
            bool ok = await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `loyaltycard` SET `link_to`='{PelbeVanDb.MEs(customerId)}' WHERE `id`={card.Id}; " +
                $"UPDATE `customer` SET `UID`='{PelbeVanDb.MEs(card.LoyaltyCode)}' WHERE `id`='{PelbeVanDb.MEs(customerId)}';");

            if (!ok)
                return;

            // Mirrors the database change on the row and on the picked customer object.
            card.LinkTo = customerId;
            card.CustomerName = customer.Name;
            customer.UID = card.LoyaltyCode;
            // Clears the row's picker and search text so it is ready for the next assignment.
            card.AssignCustomer = null;
            card.CustomerSearchKey = "";

            // The sales-side active customer list is keyed by cosid and gets both UID and
            // loyalityid set to the code.
            var salesCustomer = AccountsModel._allAccList._ActiveCustomerList
                .FirstOrDefault(c => c.cosid == customerId);
            if (salesCustomer != null)
            {
                salesCustomer.UID = card.LoyaltyCode;
                salesCustomer.loyalityid = card.LoyaltyCode;
            }

            // Tells the owning group to refresh its counts, such as AssignedCount, which
            // DeleteBatchAsync checks.
            BatchGroups.FirstOrDefault(g => g.Cards.Any(c => c.Id == card.Id))?.NotifyStatsChanged();
            MessageBox2.GetService().ShowS($"Assigned {card.LoyaltyCode} to {customer.Name}");
        }

        private async Task UnassignCardAsync(LoyaltyCardRowModel? card)
        {
            if (card == null || !card.IsAssigned)
                return;

            // Falls back to the raw customer id when no name was resolved.
            string label = string.IsNullOrWhiteSpace(card.CustomerName) ? card.LinkTo : card.CustomerName;
            if (await MessageBox2.GetService().ShowMD(
                    $"Remove assignment of {card.LoyaltyCode} from {label}?",
                    "Unassign Loyalty Card",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;

            string customerId = card.LinkTo;
            // The customer's UID is cleared only if it still equals this card's code, so a
            // customer who has since moved to another card keeps that card.
            bool ok = await PelbeVanDb.MySQLWorkAsync(
                $"UPDATE `loyaltycard` SET `link_to`='' WHERE `id`={card.Id}; " +
                $"UPDATE `customer` SET `UID`='' WHERE `id`='{PelbeVanDb.MEs(customerId)}' " +
                $"AND `UID`='{PelbeVanDb.MEs(card.LoyaltyCode)}';");

            if (!ok)
                return;

            // Updates both the CRM and sales in-memory customer lists, since either may hold the
            // old UID.
            var crmCustomer = CrmStatic._customerList.customer.FirstOrDefault(c => c.id == customerId);
            if (crmCustomer != null)
                crmCustomer.UID = "";

            var salesCustomer = AccountsModel._allAccList._ActiveCustomerList
                .FirstOrDefault(c => c.cosid == customerId);
            if (salesCustomer != null)
            {
                salesCustomer.UID = "";
                salesCustomer.loyalityid = "";
            }

            // Clearing LinkTo makes the row count as unassigned locally.
            card.LinkTo = "";
            card.CustomerName = "";
            BatchGroups.FirstOrDefault(g => g.Cards.Any(c => c.Id == card.Id))?.NotifyStatsChanged();
            MessageBox2.GetService().ShowS("Customer unassigned.");
        }

        /// <summary>Forces single-row fixed-size layouts to tt=1.</summary>
        private static string NormalizeLoyaltyCardPrintJson(string json)
        {
            var model = JsonConvert.DeserializeObject<PrintDesignModel.PrintModelList>(json);
            if (model == null)
                return json;

            // For example, a fixed-size template with Rows 1 and tt 3 is saved back with tt 1. In
            // every other case the original string is returned unchanged, formatting included.
            if (model.PageType == "fixedsize" && model.Rows == 1 && model.tt != 1)
            {
                model.tt = 1;
                return JsonConvert.SerializeObject(model);
            }

            return json;
        }

        private static void EnsureLoyaltyCardTemplate()
        {
            // Without a configured print folder nothing is written, and printing relies on
            // whatever GetPrintData returns.
            string? folder = PelbeVanSettingsHelper2.GetService().PrintBaseFolder();
            if (string.IsNullOrEmpty(folder))
                return;

            Directory.CreateDirectory(folder);
            string filePath = Path.Combine(folder, "LoyaltyCard.json");
            // An existing file is never overwritten, so edits to the template are kept.
            if (File.Exists(filePath))
                return;

            // Default 50 by 30 mm single-label layout with a title, a Code128 barcode, the code
            // text and the customer name. The "code" and "name" data keys match the column names
            // of the print rows.
            const string json =
                "{\r\n" +
                "  \"PageType\": \"fixedsize\",\r\n" +
                "  \"PageWidthMM\": 50,\r\n" +
                "  \"PageHeightMM\": 30,\r\n" +
                "  \"LabelWidthMM\": 50,\r\n" +
                "  \"LabelHeightMM\": 30,\r\n" +
                "  \"Rows\": 1,\r\n" +
                "  \"Columns\": 1,\r\n" +
                "  \"tt\": 1,\r\n" +
                "  \"marginLeft\": 0,\r\n" +
                "  \"marginRight\": 0,\r\n" +
                "  \"marginTop\": 0,\r\n" +
                "  \"marginBottom\": 0,\r\n" +
                "  \"Data\": [\r\n" +
                "    {\r\n" +
                "      \"datatype\": \"fixed\",\r\n" +
                "      \"label\": \"Title\",\r\n" +
                "      \"data\": \"Loyalty Card\",\r\n" +
                "      \"dt\": \"text\",\r\n" +
                "      \"x\": 20,\r\n" +
                "      \"y\": 10,\r\n" +
                "      \"w\": 170,\r\n" +
                "      \"h\": 25,\r\n" +
                "      \"fontsize\": 11,\r\n" +
                "      \"align\": \"center\",\r\n" +
                "      \"fontweight\": \"bold\"\r\n" +
                "    },\r\n" +
                "    {\r\n" +
                "      \"datatype\": \"barcode\",\r\n" +
                "      \"label\": \"CardBarcode\",\r\n" +
                "      \"data\": \"code\",\r\n" +
                "      \"dt\": \"stickerDt\",\r\n" +
                "      \"x\": 15,\r\n" +
                "      \"y\": 35,\r\n" +
                "      \"w\": 180,\r\n" +
                "      \"h\": 45,\r\n" +
                "      \"data1\": \"Code128\",\r\n" +
                "      \"showData\": false,\r\n" +
                "      \"fontsize\": 10\r\n" +
                "    },\r\n" +
                "    {\r\n" +
                "      \"datatype\": \"static\",\r\n" +
                "      \"label\": \"CardCode\",\r\n" +
                "      \"data\": \"code\",\r\n" +
                "      \"dt\": \"stickerDt\",\r\n" +
                "      \"x\": 20,\r\n" +
                "      \"y\": 85,\r\n" +
                "      \"w\": 170,\r\n" +
                "      \"h\": 25,\r\n" +
                "      \"fontsize\": 13,\r\n" +
                "      \"align\": \"center\",\r\n" +
                "      \"fontweight\": \"bold\"\r\n" +
                "    },\r\n" +
                "    {\r\n" +
                "      \"datatype\": \"static\",\r\n" +
                "      \"label\": \"CustomerName\",\r\n" +
                "      \"data\": \"name\",\r\n" +
                "      \"dt\": \"stickerDt\",\r\n" +
                "      \"x\": 20,\r\n" +
                "      \"y\": 105,\r\n" +
                "      \"w\": 170,\r\n" +
                "      \"h\": 15,\r\n" +
                "      \"fontsize\": 9,\r\n" +
                "      \"align\": \"center\"\r\n" +
                "    }\r\n" +
                "  ]\r\n" +
                "}";

            // Written once; later prints read it back through GetPrintData.
            File.WriteAllText(filePath, json);
        }

        /// <summary>
        /// Row shape for the customer id and name query in LoadAsync; it is used only to fill the
        /// name dictionary.
        /// </summary>
        private sealed class CustomerNameLookup
        {
            public string Id { get; init; } = "";

            public string Name { get; init; } = "";
        }
    }
}
