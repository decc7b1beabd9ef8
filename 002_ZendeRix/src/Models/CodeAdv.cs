using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ZendeRix.Models
{
    /// <summary>
    /// A child code of an item (`codeadv`): a further barcode under the main code, with its own
    /// name, pack quantity, unit and prices.
    /// </summary>
    public partial class CodeAdv : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        private void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        private bool _isSelected;

        public int id { get; set; }
        public string Code { get; set; } = "";
        public string Name { get; set; } = "";
        public string Alias { get; set; } = "";
        public string parentcode { get; set; } = "";
        public string maincode { get; set; } = "";
        public double qty { get; set; } = 1;
        public string qtyin { get; set; } = "";
        public double price { get; set; }
        public double price1 { get; set; }
        public double price2 { get; set; }
        public double mrp { get; set; }
        public string size { get; set; } = "";
        public string verify { get; set; } = "";
        public string wooid { get; set; } = "";
        /// <summary>The row is already stored; SaveSql writes only rows without it.</summary>
        public bool dbFlag { get; set; }
        /// <summary>Marked for removal in the child list.</summary>
        public bool delete { get; set; }
        public string UniqueId { get; set; } = Guid.NewGuid().ToString();
        public bool isSelected { get => _isSelected; set { if (_isSelected == value) return; _isSelected = value; OnPropertyChanged(); } }

        /// <summary>Empties the child code for the next entry.</summary>
        public void Dispose()
        {
            id = 0; Code = ""; Name = ""; Alias = ""; parentcode = ""; maincode = ""; qty = 1; qtyin = "";
            price = 0; price1 = 0; price2 = 0; mrp = 0; size = ""; verify = ""; wooid = ""; dbFlag = false; delete = false;
            isSelected = false;
        }

        public CodeAdv ShallowCopy()
        {
            var copy = (CodeAdv)MemberwiseClone();
            copy.PropertyChanged = null;
            return copy;
        }
    }
}
