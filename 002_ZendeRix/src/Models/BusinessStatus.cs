using CommunityToolkit.Mvvm.ComponentModel;

namespace ZendeRix.Models
{
    /// <summary>
    /// One business-status tile (sales, purchases, receipts, payments ...): a title and total and up
    /// to twelve labelled values (Status1/Value1 ...), the loading progress and which value grids
    /// show. Filled by the day counter and the MIS report; the pie chart shows the labelled values.
    /// </summary>
    public partial class BusinessStatus : ObservableObject, IDisposable
    {
        [ObservableProperty] public partial string Title { get; set; } = "";
        [ObservableProperty] public partial double Total { get; set; }
        [ObservableProperty] public partial double ProgressValue { get; set; }
        /// <summary>The first bill reference of the period (day counter).</summary>
        [ObservableProperty] public partial string Fromdate { get; set; } = "";

        [ObservableProperty] public partial string Status1 { get; set; } = "";
        [ObservableProperty] public partial string Status2 { get; set; } = "";
        [ObservableProperty] public partial string Status3 { get; set; } = "";
        [ObservableProperty] public partial string Status4 { get; set; } = "";
        [ObservableProperty] public partial string Status5 { get; set; } = "";
        [ObservableProperty] public partial string Status6 { get; set; } = "";
        [ObservableProperty] public partial string Status7 { get; set; } = "";
        [ObservableProperty] public partial string Status8 { get; set; } = "";
        [ObservableProperty] public partial string Status9 { get; set; } = "";
        [ObservableProperty] public partial string Status10 { get; set; } = "";
        [ObservableProperty] public partial string Status11 { get; set; } = "";
        [ObservableProperty] public partial string Status12 { get; set; } = "";

        [ObservableProperty] public partial double Value1 { get; set; }
        [ObservableProperty] public partial double Value2 { get; set; }
        [ObservableProperty] public partial double Value3 { get; set; }
        [ObservableProperty] public partial double Value4 { get; set; }
        [ObservableProperty] public partial double Value5 { get; set; }
        [ObservableProperty] public partial double Value6 { get; set; }
        [ObservableProperty] public partial double Value7 { get; set; }
        [ObservableProperty] public partial double Value8 { get; set; }
        [ObservableProperty] public partial double Value9 { get; set; }
        [ObservableProperty] public partial double Value10 { get; set; }
        [ObservableProperty] public partial double Value11 { get; set; }
        [ObservableProperty] public partial double Value12 { get; set; }

        /// <summary>Which value grids show, and whether the progress bar runs.</summary>
        public DataGrids datagrids { get; set; } = new();

        public partial class DataGrids : ObservableObject
        {
            [ObservableProperty] public partial bool Grid1 { get; set; }
            [ObservableProperty] public partial bool Grid2 { get; set; }
            [ObservableProperty] public partial bool Grid3 { get; set; }
            [ObservableProperty] public partial bool Grid4 { get; set; }
            [ObservableProperty] public partial bool Grid5 { get; set; }
            [ObservableProperty] public partial bool Grid6 { get; set; }
            [ObservableProperty] public partial bool Grid7 { get; set; }
            [ObservableProperty] public partial bool Grid8 { get; set; }
            [ObservableProperty] public partial bool Grid9 { get; set; }
            [ObservableProperty] public partial bool Grid10 { get; set; }
            [ObservableProperty] public partial bool Grid11 { get; set; }
            [ObservableProperty] public partial bool Grid12 { get; set; }
            [ObservableProperty] public partial bool PrgsbarLoad { get; set; }
        }

        /// <summary>One pie slice: a labelled value.</summary>
        public class ChartSlice
        {
            public string Title { get; set; } = "";
            public double Value { get; set; }
        }

        /// <summary>One row of the MIS export: a module header, a status row or a module total.</summary>
        public class MISExportList
        {
            public string Title { get; set; } = "";
            public string Status { get; set; } = "";
            public double Value { get; set; }
            public bool IsHeader { get; set; }
            public bool IsTotal { get; set; }
        }

        /// <summary>The labelled values as pie slices; an unlabelled or non-positive value makes no slice.</summary>
        public List<ChartSlice> GetPieSlices()
        {
            var pairs = new (string Status, double Value)[]
            {
                (Status1, Value1), (Status2, Value2), (Status3, Value3), (Status4, Value4),
                (Status5, Value5), (Status6, Value6), (Status7, Value7), (Status8, Value8),
                (Status9, Value9), (Status10, Value10), (Status11, Value11), (Status12, Value12)
            };
            return pairs.Where(p => !string.IsNullOrEmpty(p.Status) && p.Value > 0)
                        .Select(p => new ChartSlice { Title = p.Status, Value = p.Value })
                        .ToList();
        }

        /// <summary>Clears the tile for the next status.</summary>
        public void Dispose()
        {
            Title = ""; Total = 0;
            Status1 = Status2 = Status3 = Status4 = Status5 = Status6 = "";
            Status7 = Status8 = Status9 = Status10 = Status11 = Status12 = "";
            Value1 = Value2 = Value3 = Value4 = Value5 = Value6 = 0;
            Value7 = Value8 = Value9 = Value10 = Value11 = Value12 = 0;
        }
    }
}
