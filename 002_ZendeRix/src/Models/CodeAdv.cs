using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Globalization;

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

        // What the restaurant POS reads of a child code when it is picked from an item's children
        // (InvoiceMainDatas.RestItemClick): the parent item's UID, the child's index among the
        // parent's children, and whether it is a variant.
        /// <summary>The UID of the item the child code belongs to ("" when only maincode is known).</summary>
        public string parentUID { get; set; } = "";

        /// <summary>The child's index among its parent's children.</summary>
        public string idx { get; set; } = "";

        /// <summary>The child is a variant of its parent (not a pack or alias code).</summary>
        public bool isVariant { get; set; }

        // The editing state the item master keeps on the child code it is filling in
        // (ItemsMasterVM.codeAdvSingle): its tax and cess, whether it is new or an edited list entry,
        // and the name built from the parent's name, the pack quantity and the child mode.
        private string _childMode = "";

        /// <summary>Sales tax percent of the child (follows the item's VAT).</summary>
        public double tax { get; set; }

        /// <summary>Cess percent of the child (follows the item's cess).</summary>
        public double Cess { get; set; }

        /// <summary>Added in this edit and not stored yet.</summary>
        public bool isNew { get; set; }

        /// <summary>A child code proper (a pack or alteration of the item), not a variant's code.</summary>
        [JsonIgnore] public bool IsChild => !isVariant;

        /// <summary>A copy of a listed child taken out for editing.</summary>
        [JsonIgnore] public bool IsEdit { get; set; }

        /// <summary>The parent item's name the child name is built from.</summary>
        [JsonIgnore] public string BaseName { get; set; } = "";

        /// <summary>
        /// How the child is packed (e.g. "Box", "Pack"). When set, the name is the parent's name
        /// followed by the quantity and the mode; empty keeps the name as typed.
        /// </summary>
        [JsonIgnore]
        public string ChildMode
        {
            get => _childMode;
            set
            {
                if (_childMode == value) return;
                _childMode = value ?? "";
                OnPropertyChanged();
                if (!string.IsNullOrEmpty(_childMode)) UpdateQtyChange();
            }
        }

        /// <summary>Rebuilds the name from BaseName, qty and ChildMode, e.g. "Soap 6 Pack".</summary>
        public void UpdateQtyChange()
        {
            if (string.IsNullOrEmpty(ChildMode))
            {
                Name = BaseName ?? "";
            }
            else
            {
                Name = $"{BaseName} {qty.ToString("0.###", CultureInfo.InvariantCulture)} {ChildMode}".Trim();
            }
            OnPropertyChanged(nameof(Name));
        }

        /// <summary>
        /// Gives the child code to be entered next its code: the parent's code (or the main code)
        /// followed by the running number after the given count of children, e.g. "8901-3" after
        /// two children. Without a parent code the running number stands alone.
        /// </summary>
        public void CreateCode(int count)
        {
            var prefix = !string.IsNullOrEmpty(parentcode) ? parentcode : maincode ?? "";
            var next = (Math.Max(count, 0) + 1).ToString(CultureInfo.InvariantCulture);
            Code = string.IsNullOrEmpty(prefix) ? next : prefix + "-" + next;
            OnPropertyChanged(nameof(Code));
        }
    }
}
