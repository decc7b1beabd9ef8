using System.Globalization;
using Newtonsoft.Json;

namespace ZendeRix.Models
{
    /// <summary>
    /// The editing state the item master keeps on the child code it is filling in
    /// (ItemsMasterVM.codeAdvSingle): its tax and cess, whether it is new or an edited list entry,
    /// and the name built from the parent's name, the pack quantity and the child mode.
    /// </summary>
    public partial class CodeAdv
    {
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
