/*
 * Lists the three report output targets, as the lowercase members excel, print and pdf.
 */
namespace ZendeRix.Constants;

public enum ReportOutputExtension
{
    excel, print, pdf
}
