using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace PelbeVan.UI.Sales
{
    /// <summary>
    /// An item template of the trading screen: a heading and the items with their quantities,
    /// kept as JSON in the `pelbevan_pref` row of mode 'InvoiceItemTemplate' (the row id is not
    /// part of the JSON).
    /// </summary>
    public class InvoiceTemplateRecord
    {
        [JsonIgnore] public int Id { get; set; }
        public string Heading { get; set; } = "";
        public ObservableCollection<InvoiceTemplateItem> Items { get; set; } = new();
    }

    /// <summary>One item of a template: the item uid, its name and the quantity to bill.</summary>
    public class InvoiceTemplateItem : INotifyPropertyChanged
    {
        private double _quantity = 1;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Uid { get; set; } = "";
        public string ItemName { get; set; } = "";
        public double Quantity
        {
            get => _quantity;
            set
            {
                if (_quantity == value) return;
                _quantity = value;
                OnPropertyChanged();
            }
        }

        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
