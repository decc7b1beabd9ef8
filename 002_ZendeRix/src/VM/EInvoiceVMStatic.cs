/*
 * Exposes one shared EInvoiceVM, created when the class initializes.
 */
namespace ZendeRix.VM;

public static class EInvoiceVMStatic
{
    public static EInvoiceVM _EInvoiceVM { get; set; } = new EInvoiceVM();
}
