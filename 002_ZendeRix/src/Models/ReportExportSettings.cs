using System.Collections.Generic;
using ZendeRix.Constants;

namespace ZendeRix.Models
{
    /// <summary>
    /// The export layout a user saved for one report (SettingsModel._PelbevanSet.ReportSettings holds
    /// one per ReportType): headings, page options and the columns of each block. An empty column
    /// list means "use the report's default columns".
    /// </summary>
    public class ReportExportSettings
    {
        public PelbeVanReports ReportType { get; set; }

        public string CustomHeading { get; set; } = "";
        public string CustomSubheading { get; set; } = "";

        public bool IncludePageNumbers { get; set; } = true;
        public bool OpenFileAfterSave { get; set; } = true;
        public bool IncludeTableHeaderOnAllPages { get; set; }
        public bool PrintIncludeReportFooter { get; set; } = true;

        public bool IncludeGeneratedOnTime { get; set; } = true;

        /// <summary>Page and table layout of the export: landscape pages, plain rows, column rules, tighter spacing.</summary>
        public bool IsLandscape { get; set; }
        public bool DisableZebraStriping { get; set; }
        public bool DrawVerticalBorders { get; set; }
        public bool CompactMode { get; set; }

        /// <summary>Table header colours as hex ("#RRGGBB"); "" = the default colours.</summary>
        public string CustomHeaderColor { get; set; } = "";
        public string CustomHeaderTextColor { get; set; } = "";

        /// <summary>Page margin of the PDF output, in points.</summary>
        public double PdfMargin { get; set; } = 20;

        /// <summary>The columns of a single-block report.</summary>
        public List<ReportDataNode> Columns { get; set; } = new();

        // Two-block reports (left/right) and four-block reports (top/bottom, left/right).
        public List<ReportDataNode> ColumnsLeft { get; set; } = new();
        public List<ReportDataNode> ColumnsRight { get; set; } = new();
        public List<ReportDataNode> ColumnsTopLeft { get; set; } = new();
        public List<ReportDataNode> ColumnsTopRight { get; set; } = new();
        public List<ReportDataNode> ColumnsBottomLeft { get; set; } = new();
        public List<ReportDataNode> ColumnsBottomRight { get; set; } = new();
    }
}
