using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using ZendeRix.Models;

namespace PelbeVan.ViewModel
{
    /// <summary>
    /// The choice offered when the purchase entry opens and unsaved drafts exist: continue a draft
    /// (its file name is the result), start new ("New"), or discard drafts one by one. Cancel gives
    /// null. The result goes once to the callback; CloseDialog is set by whoever hosts the view.
    /// </summary>
    public class DraftSelectionDialogVM : INotifyPropertyChanged
    {
        private readonly Action<string> _onResult;
        private readonly Func<string, bool> _discard;

        public DraftSelectionDialogVM(IReadOnlyList<InventoryDraftPreview> drafts, Action<string> onResult, Func<string, bool> discard)
        {
            _onResult = onResult;
            _discard = discard;
            Drafts = new ObservableCollection<InventoryDraftPreview>((drafts ?? Array.Empty<InventoryDraftPreview>()).OrderByDescending(d => d.LastModified));
            SelectedDraft = Drafts.FirstOrDefault();
        }

        public ObservableCollection<InventoryDraftPreview> Drafts { get; }

        private InventoryDraftPreview _selectedDraft;
        public InventoryDraftPreview SelectedDraft
        {
            get => _selectedDraft;
            set { if (_selectedDraft == value) return; _selectedDraft = value; OnPropertyChanged(); OnPropertyChanged(nameof(HasSelection)); }
        }

        public bool HasSelection => SelectedDraft != null;

        public Action CloseDialog { get; set; }

        /// <summary>Continue the selected draft (or the one passed as parameter).</summary>
        public ICommand OpenDraftCommand => new RelayCommand(p =>
        {
            var draft = p as InventoryDraftPreview ?? SelectedDraft;
            if (draft == null) return;
            Finish(draft.FileName);
        });

        /// <summary>Start a new entry and leave the drafts on disk.</summary>
        public ICommand NewCommand => new RelayCommand(_ => Finish("New"));

        public ICommand CancelCommand => new RelayCommand(_ => Finish(null));

        /// <summary>
        /// Deletes the selected draft's file and drops it from the list; with none left, a new entry
        /// starts.
        /// </summary>
        public ICommand DiscardCommand => new RelayCommand(p =>
        {
            var draft = p as InventoryDraftPreview ?? SelectedDraft;
            if (draft == null) return;
            if (_discard != null && !_discard(draft.FileName))
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("The draft could not be deleted.", "Drafts", 2);
                return;
            }
            Drafts.Remove(draft);
            SelectedDraft = Drafts.FirstOrDefault();
            if (Drafts.Count == 0) Finish("New");
        });

        private void Finish(string result)
        {
            _onResult?.Invoke(result);
            CloseDialog?.Invoke();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
