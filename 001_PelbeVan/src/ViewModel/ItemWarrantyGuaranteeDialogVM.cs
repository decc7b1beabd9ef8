using System;
using System.Collections.Generic;
using System.Windows.Input;
using ZendeRix.Models;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.ItemsModel.more_details;

namespace PelbeVan.ViewModel
{
    /// <summary>
    /// The warranty/guarantee editor of the item master. It edits a copy of the item's terms; Save
    /// checks there is something to keep, writes the copy back (switched on) and reports true,
    /// Cancel leaves the item's terms as they were and reports false. CloseDialog is set by the host.
    /// </summary>
    public class ItemWarrantyGuaranteeDialogVM
    {
        private readonly WarrantyGuaranteeModel _target;
        private readonly Action<bool> _onComplete;
        private bool _done;

        public ItemWarrantyGuaranteeDialogVM(WarrantyGuaranteeModel target, List<StringContentStringValueModel> periods, Action<bool> onComplete)
        {
            _target = target;
            _onComplete = onComplete;
            Periods = periods ?? new List<StringContentStringValueModel>();
            Edit = target?.DeepCopy() ?? new WarrantyGuaranteeModel();
            Edit.Enabled = true;
        }

        /// <summary>The copy the dialog binds to.</summary>
        public WarrantyGuaranteeModel Edit { get; }

        /// <summary>The period choices (Value = "D", "W", "M", "Y").</summary>
        public List<StringContentStringValueModel> Periods { get; }

        public Action CloseDialog { get; set; }

        public ICommand SaveCommand => new RelayCommand(_ =>
        {
            if (!Edit.IsValidForSave())
            {
                ZendeRix.cs.MessageBox2.GetService().ShowN("Enter a warranty or guarantee duration, expiry date, provider or terms.", "Warranty / Guarantee", 2);
                return;
            }
            _target?.CopyFrom(Edit);
            Finish(true);
        });

        public ICommand CancelCommand => new RelayCommand(_ => Finish(false));

        private void Finish(bool ok)
        {
            if (_done) return;
            _done = true;
            _onComplete?.Invoke(ok);
            CloseDialog?.Invoke();
        }
    }
}
