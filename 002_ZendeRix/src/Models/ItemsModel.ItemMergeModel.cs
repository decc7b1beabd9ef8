/*
 * Tracks the two items of a merge, a selected item and a wrong item, each paired with a UID string
 * for binding. Assigning an item raises its own change notice and then copies its uidx into the
 * matching UID property, or an empty string when the value is null. Getters create an empty
 * ItemsMain whenever the field is null, so reads never return null. Dispose goes through those
 * getters, so it may create an item only to dispose it.
 */
using System;
using System.ComponentModel;

namespace ZendeRix.Models
{
    public partial class ItemsModel
    {
        public partial class ItemMergeModel : IDisposable, INotifyPropertyChanged
        {
            private string _selectUID = "";
            private string _WrongUID = "";

            public ItemsMain SelectedItem
            {
                get => _selectedItem ??= new ItemsMain();
                set
                {
                    // The check is by reference, so assigning an equal but distinct ItemsMain
                    // still replaces the item and re-syncs the UID.
                    if (ReferenceEquals(_selectedItem, value)) return;
                    _selectedItem = value;

                    OnPropertyChanged();
                    SelectUID = value != null ? value.uidx : "";
                }
            }

            public string SelectUID
            {
                get => _selectUID;
                set
                {
                    if (_selectUID == value) return;
                    _selectUID = value;

                    OnPropertyChanged();
                }
            }

            public ItemsMain WrongItem
            {
                get => _WrongItem ??= new ItemsMain();
                set
                {
                    if (ReferenceEquals(_WrongItem, value)) return;
                    _WrongItem = value;

                    OnPropertyChanged();
                    WrongUID = value != null ? value.uidx : "";
                }
            }

            public string WrongUID
            {
                get => _WrongUID;
                set
                {
                    if (_WrongUID == value) return;
                    _WrongUID = value;

                    OnPropertyChanged();
                }
            }

            public void Dispose()
            {
                SelectedItem?.Dispose();
                WrongItem?.Dispose();
            }
        }
    }
}
