using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Helper;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>
    /// One line of the PelneNex order in the detail view. Wraps the
    /// portal <see cref="JalrarixOrderItem"/> together with the stock item
    /// it is paired to, and exposes binding-friendly Link / Create commands.
    /// </summary>
    public class JalrarixOrderLineRow : ObservableObject
    {
        private readonly PelneNexOrderDetailVM _owner;


        /// <summary>
        /// Line never changes, so the pairing can only change through PelneNexSync. The owner
        /// performs every link and create.
        /// </summary>
        public JalrarixOrderLineRow(JalrarixOrderItem line, PelneNexOrderDetailVM owner)
        {
            Line = line;
            _owner = owner;
        }


        /// <summary>The order line exactly as the portal returned it.</summary>
        public JalrarixOrderItem Line { get; }

        /// <summary>
        /// Current pairing for this line, or null when it has not
        /// been paired with a stock item yet.
        /// </summary>
        public PelneNexSync.JalrarixMatch Match => PelneNexSync.FindForOrderLine(Line);

        /// <summary>True when the line is paired to a stock item.</summary>
        public bool IsLinked => Match != null;

        /// <summary>True when the line still needs a matching decision.</summary>
        public bool IsNotLinked => !IsLinked;

        /// <summary>Stock label of the pairing, or empty when unlinked.</summary>
        public string LinkedLabel => Match?.Label ?? "";


        /// <summary>
        /// Pair this line with an existing stock item. The
        /// <see cref="ItemsMain"/> comes in as the command parameter.
        /// </summary>
        public ICommand LinkCommand => new RelayCommandAsync(async p =>
        {
            // A parameter that is not an ItemsMain, including null, is ignored.
            if (p is ItemsMain item) await _owner.LinkAsync(this, item);
        });

        /// <summary>
        /// Create a new stock item for this line and pair them.
        /// </summary>
        public ICommand CreateCommand => new RelayCommandAsync(async _ =>
        {
            // Neither command refreshes this row. Bindings see the new pairing only when Refresh
            // is called.
            await _owner.CreateAsync(this);
        });


        /// <summary>
        /// Re-fire PropertyChanged for every match-driven value so the UI
        /// re-binds after the owner has fetched or mutated the pairing.
        /// </summary>
        public void Refresh()
        {
            // Match is looked up again on every read and nothing is stored. All four values derive
            // from it, so they must be raised together.
            OnPropertyChanged(nameof(Match));
            OnPropertyChanged(nameof(IsLinked));
            OnPropertyChanged(nameof(IsNotLinked));
            OnPropertyChanged(nameof(LinkedLabel));
        }
    }
}
