/*
 * Exposes a transport report result and its heading and sub-heading for export, each nullable.
 */
namespace ZendeRix.cs;

public interface ITransportReportExport
{
    TransportReportResult? ExportResult { get; }
    string? ExportHeading { get; }
    string? ExportSubHead { get; }
}
