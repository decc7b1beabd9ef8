/*
 * Declares dialog-result and report-output-format enumerations, both numbered implicitly from
 * zero.
 */
namespace ZendeRix.Constants
{
    public enum MessageBoxResult
    {
        None,
        OK,
        No,
        Yes,
        Cancel,
        Primary,
        Secondary,
        Close
    }

    public enum ReportOutputExtension
    {
        excel,
        print,
        pdf,
    }
}
