/*
 * Loads the organisation's current Central Sync rules into one observable row per share group,
 * plus the variant and rack-prompt settings, and lets the dialog change ticks one at a time or in
 * bulk. Save builds a new rule set from the rows and passes it to
 * PelbeVanCentralSyncShare.SaveSettingsAsync. The view must set CloseDialog, or Save and Cancel
 * cannot close the window.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ZendeRix.Models;

namespace ZendeRix.cs
{
    /// <summary>One row of the "what we share" grid: a group, its send tickbox (left) and its
    /// accept tickbox (right). Observable, so a tick in the grid updates the row directly.</summary>
    public partial class CentralSyncShareRow : ObservableObject
    {
        public CentralSyncShareRow(CentralSyncShareGroup group, bool send, bool accept)
        {
            Group = group;
            // Assigns the backing fields directly, so no PropertyChanged fires while the row is
            // being built.
            _send = send;
            _accept = accept;
        }

        public CentralSyncShareGroup Group { get; }
        public string Title => Group.Title;
        public string Hint => Group.Hint;

        [ObservableProperty] private bool _send;
        [ObservableProperty] private bool _accept;
    }

    /// <summary>Viewmodel for the "What we share" Settings dialog.</summary>
    public partial class CentralSyncShareSettingsVM : ObservableObject
    {
        public CentralSyncShareSettingsVM()
        {
            var rules = PelbevanPref._orgRules;
            var rule = rules.CentralSyncShare;

            // Builds one row per entry of Groups, in that order, each ticked from the stored
            // rule's Sends and Accepts for that group.
            Rows = new ObservableCollection<CentralSyncShareRow>(
                PelbeVanCentralSyncShare.Groups.Select(g => new CentralSyncShareRow(g, rule.Sends(g), rule.Accepts(g))));

            _shareVariants = rules.CentralSyncShareVariants;
            _acceptVariants = rules.CentralSyncAcceptVariants;
            _rackPrompt = rules.CentralSyncRackPrompt;
        }

        public ObservableCollection<CentralSyncShareRow> Rows { get; }

        [ObservableProperty] private bool _shareVariants;
        [ObservableProperty] private bool _acceptVariants;
        /// <summary>"never", "empty" or "always" - see <see cref="OrgRules.CentralSyncRackPrompt"/>.</summary>
        [ObservableProperty] private string _rackPrompt;

        public List<KeyValuePair<string, string>> RackPromptOptions { get; } = new List<KeyValuePair<string, string>>
        {
            new KeyValuePair<string, string>("never", "Never ask"),
            new KeyValuePair<string, string>("empty", "Ask if the item has no rack location"),
            new KeyValuePair<string, string>("always", "Always ask")
        };

        /// <summary>Closes the dialog - the view wires this to its own window.</summary>
        public Action CloseDialog { get; set; }

        [RelayCommand]
        private void SendAll(object on)
        {
            // A bool argument sets every row to that value. Any other argument, such as null,
            // toggles instead: with three rows and one unticked, All is false, so every row
            // becomes ticked. With no rows, All is true, so value is false and the loop does
            // nothing.
            bool value = on is bool b ? b : !Rows.All(r => r.Send);
            foreach (var row in Rows) row.Send = value;
        }

        [RelayCommand]
        private void AcceptAll(object on)
        {
            // Follows the same set-or-toggle rule as SendAll, applied to the accept column.
            bool value = on is bool b ? b : !Rows.All(r => r.Accept);
            foreach (var row in Rows) row.Accept = value;
        }

        [RelayCommand]
        private async Task Save()
        {
            // Fills a fresh rule set from the rows rather than editing the loaded one. Entries are
            // keyed by Group.Key, so if two groups share a key, the later row wins.
            var rules = new CentralSyncShareRules();
            foreach (var row in Rows)
            {
                rules.Send[row.Group.Key] = row.Send;
                rules.Accept[row.Group.Key] = row.Accept;
            }

            // A null rack prompt is saved as "never". The dialog closes only when the save
            // succeeds; on failure it stays open with the user's ticks kept.
            if (await PelbeVanCentralSyncShare.SaveSettingsAsync(rules, ShareVariants, AcceptVariants, RackPrompt ?? "never"))
            {
                MessageBox2.GetService().ShowS("Central Sync settings saved", "");
                CloseDialog?.Invoke();
            }
            else
            {
                MessageBox2.GetService().ShowE("Could not save the Central Sync settings.", "Central Sync");
            }
        }

        /// <summary>
        /// Closes without writing anything; only Save changes the stored rules.
        /// </summary>
        [RelayCommand]
        private void Cancel() => CloseDialog?.Invoke();
    }
}
