/*
 * Exposes the current invoice's payment model and the organisation's payment-method rules for
 * binding in a view.
 */
using ZendeRix.Models.SalesModel;
using ZendeRix.Models;
using ZendeRix.cs;



namespace ZendeRix.VM
{
    public class UC_PaymentMethodsVM
    {
        public InvPaymentModel invPay => InvoiceStatic._CurrentInvoice.invPay;
        public BillPaymentMethods PayMethods => PelbevanPref._orgRules.Pay;

        public UC_PaymentMethodsVM()
        {
            
        }


    }
}
