/*
 * Wraps a DeliverableLine so that the quantity to deliver now can be edited, while the source
 * quantities stay read-only. Each accepted change to DeliverQty refreshes the balance and amount
 * and calls the owner's callback.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using ZendeRix.cs;

namespace ZendeRix.VM.Sales
{
    /// <summary>Editable delivery line for the delivery-create screen.</summary>
    public class DeliveryCreateLine : ObservableObject
    {
        /// <summary>
        /// Called after each change that SetProperty actually stores.
        /// </summary>
        private readonly Action _changed;
        private double _deliverQty;

        public DeliverableLine Src { get; }

        public DeliveryCreateLine(DeliverableLine src, Action changed)
        {
            Src = src;
            _changed = changed;
            // Writes the field directly, so the start value is not clamped and the callback does
            // not fire during construction.
            _deliverQty = src.PendingQty;
        }

        public string ItemName => Src.ItemName;
        public string ItemId => Src.ItemId;
        public string Unit => Src.Unit;
        public double Invoiced => Src.InvoicedQty;
        public double Delivered => Src.DeliveredQty;
        public double Pending => Src.PendingQty;
        public double Rate => Src.Rate;
        /// <summary>
        /// The small tolerance treats a floating-point leftover such as 0.000001 as fully
        /// delivered.
        /// </summary>
        public bool IsDone => Src.PendingQty <= 0.00001;
        /// <summary>
        /// Invoiced 10 and delivered 12 gives 100 rather than 120; invoiced 0 gives 0 and avoids
        /// dividing by zero.
        /// </summary>
        public double DeliveredPercent => Src.InvoicedQty <= 0 ? 0 :
            Math.Min(100, Src.DeliveredQty * 100 / Src.InvoicedQty);

        /// <summary>Quantity being delivered now. Clamped to 0…pending so over-delivery is impossible.</summary>
        public double DeliverQty
        {
            get => _deliverQty;
            set
            {
                // With pending 5: 7.123456 becomes 5, 2.123456 becomes 2.1235, negative values
                // become 0 and NaN becomes 0.
                var v = double.IsNaN(value) ? 0 : Math.Round(Math.Clamp(value, 0, Src.PendingQty), 4);
                if (SetProperty(ref _deliverQty, v))
                {
                    OnPropertyChanged(nameof(BalanceAfter));
                    OnPropertyChanged(nameof(LineAmount));
                    _changed();
                }
            }
        }

        /// <summary>
        /// With pending 5 and deliver 2.1235, this gives 2.8765.
        /// </summary>
        public double BalanceAfter => Math.Max(0, Math.Round(Src.PendingQty - DeliverQty, 4));
        /// <summary>
        /// A rate of 12.5 times 2.1235 is 26.54375, which rounds to 26.54.
        /// </summary>
        public double LineAmount => Math.Round(DeliverQty * Src.Rate, 2);
    }
}
