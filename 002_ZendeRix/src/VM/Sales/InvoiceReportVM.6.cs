/*
 * Holds the report's running totals and visibility flags as observable state. The CommunityToolkit
 * source generator turns each annotated private field into a public property with a capitalised
 * name, and that property raises PropertyChanged when it is set to a new value, so bound views
 * refresh when another part of the class assigns it.
 */
using System;
using System.Runtime.InteropServices.Marshalling;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Org.BouncyCastle.Ocsp;
using ZendeRix.Reports;
using System.Data.Common;

namespace ZendeRix.VM.Sales
{
    public partial class InvoiceReportVM : ObservableObject, IDisposable
    {
        // Totals as ObservableProperties
        [ObservableProperty]
        private double totalTaxAmt = 0.00;

        /// <summary>
        /// Each total starts at zero and changes only when assigned through its generated property;
        /// writing the field directly would skip the change notification, leaving bound views out
        /// of date.
        /// </summary>
        [ObservableProperty]
        private double totalDiscount = 0.00;

        /// <summary>
        /// The generated property takes its name from the field, here TotalAgentCommision, so
        /// renaming the field also renames the property that bindings and other code refer to.
        /// </summary>
        [ObservableProperty]
        private double totalAgentCommision = 0.00;

        [ObservableProperty]
        private double totalCashAmount = 0.00;

        [ObservableProperty]
        private double totalUPIAmount = 0.00;

        [ObservableProperty]
        private double totalBankAmount = 0.00;

        [ObservableProperty]
        private double totalCardAmount = 0.00;

        [ObservableProperty]
        private double totalDueAmount = 0.00;

        [ObservableProperty]
        private double totalWalletAmount = 0.00;

        [ObservableProperty]
        private double totalAddedWalletAmount = 0.00;

        [ObservableProperty]
        private double totalRoundOff = 0.00;

        [ObservableProperty]
        private double totalAdvance = 0.00;

        [ObservableProperty]
        private double totalShipping = 0.00;

        [ObservableProperty]
        private double totalPayLater = 0.00;

        // UI visibility binding properties
        [ObservableProperty]
        private bool isSlNoVisible = false;

        /// <summary>
        /// Every visibility flag starts false and stays false until set true through its generated
        /// property, so anything bound to it begins in the hidden state.
        /// </summary>
        [ObservableProperty]
        private bool isInvoiceNoVisible = false;

        [ObservableProperty]
        private bool isOrderDateVisible = false;

        [ObservableProperty]
        private bool isInvoiceDateVisible = false;

        [ObservableProperty]
        private bool isTimeVisible = false;

        [ObservableProperty]
        private bool isCustomerVisible = false;

        [ObservableProperty]
        private bool isBillerVisible = false;

        [ObservableProperty]
        private bool isAgentVisible = false;

        [ObservableProperty]
        private bool isSubTotalVisible = false;

        [ObservableProperty]
        private bool isDiscountVisible = false;

        [ObservableProperty]
        private bool isTaxAmountVisible = false;

        [ObservableProperty]
        private bool isRoundOffVisible = false;

        [ObservableProperty]
        private bool isFreightVisible = false;

        [ObservableProperty]
        private bool isAgentCommVisible = false;

        [ObservableProperty]
        private bool isPaymentModeVisible = false;

        [ObservableProperty]
        private bool isAdvanceVisible = false;

        [ObservableProperty]
        private bool isCashVisible = false;

        [ObservableProperty]
        private bool isUpiVisible = false;

        [ObservableProperty]
        private bool isCardVisible = false;

        [ObservableProperty]
        private bool isDueVisible = false;

        [ObservableProperty]
        private bool isWalletVisible = false;

        [ObservableProperty]
        private bool isGTotalVisible = false;



        /// <summary>
        /// Like the flags above, this one starts false; its generated property is
        /// IsFilterBillerVisible, and only assigning that property notifies bound views.
        /// </summary>
        [ObservableProperty]
        private bool isFilterBillerVisible = false;
    }


}
