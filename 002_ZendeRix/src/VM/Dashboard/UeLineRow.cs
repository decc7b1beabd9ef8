/*
 * Wraps one Uber Eats order line for display and works out its pairing to a POS menu item each
 * time the pairing is read, without storing it. Linking is handed to the owning detail VM, and
 * Refresh then re-raises the derived properties so that bindings look the match up again.
 */
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.Helper;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;

namespace ZendeRix.VM.Dashboard
{
    /// <summary>One Uber Eats item row with its pairing state to a POS menu item.</summary>
    public class UeLineRow : ObservableObject
    {
        private readonly UberEatsOrderDetailVM _owner;

        public UeLineRow(UeOrderLine line, UberEatsOrderDetailVM owner)
        {
            Line = line;
            _owner = owner;
        }

        public UeOrderLine Line { get; }
        /// <summary>
        /// Nothing is cached, so every read of Match, IsLinked, IsNotLinked or LinkedLabel does a
        /// fresh lookup.
        /// </summary>
        public PlatformBilling.ItemMatch Match => UberEatsCloud.FindForLine(Line);
        public bool IsLinked => Match != null;
        public bool IsNotLinked => !IsLinked;
        public string LinkedLabel => Match == null ? "" : Match.Label + "  ·  " + Match.How;
        public bool HasOptions => Line.Description.Length > 0;

        public ICommand LinkCommand => new RelayCommandAsync(async p =>
        {
            // A command parameter that is not an ItemsMain does nothing.
            if (p is ItemsMain i) await _owner.LinkAsync(this, i);
        });

        /// <summary>Re-raise the match properties after a link change.</summary>
        public void Refresh()
        {
            OnPropertyChanged(nameof(Match));
            OnPropertyChanged(nameof(IsLinked));
            OnPropertyChanged(nameof(IsNotLinked));
            OnPropertyChanged(nameof(LinkedLabel));
        }
    }
}
