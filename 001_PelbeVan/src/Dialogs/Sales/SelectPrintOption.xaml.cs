using ClosedXML.Excel;
using Microsoft.Win32;
using PelbeVan.cs;
using ZendeRix.cs;
using System;
using System.Data;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Dialogs.Sales
{
    /// <summary>
    /// Shows the rows of one document's report query (the invoice report's HSN summary or e-way
    /// bill rows) and lets the user take them out as an Excel sheet, a PDF or a printout.
    /// </summary>
    public partial class SelectPrintOption : UserControl
    {
        private readonly string _sql;
        private readonly string _invoiceNo;
        private DataTable _table = new DataTable();

        public SelectPrintOption(string sql, string invoiceNo)
        {
            _sql = sql;
            _invoiceNo = invoiceNo ?? "";
            InitializeComponent();
            txtHead.Text = "Invoice #" + _invoiceNo;
        }

        private async void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                _table = await PelbeVanDb.MySQLSelectAdaAsync(_sql) ?? new DataTable();
                grdRows.ItemsSource = _table.DefaultView;
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, nameof(SelectPrintOption), 2);
            }
        }

        private bool HasRows()
        {
            if (_table.Rows.Count > 0) return true;
            MessageBox1.ShowN("Nothing to print for invoice #" + _invoiceNo, "", 2);
            return false;
        }

        private void btnExcel_Click(object sender, RoutedEventArgs e)
        {
            if (!HasRows()) return;
            var dialog = new SaveFileDialog { Filter = "Excel |*.xlsx", FileName = "Invoice_" + _invoiceNo };
            if (dialog.ShowDialog() != true) return;
            try
            {
                using (var book = new XLWorkbook())
                {
                    var sheet = book.Worksheets.Add(_table.Copy(), "Invoice");
                    sheet.Columns().AdjustToContents();
                    book.SaveAs(dialog.FileName);
                }
                MessageBox1.ShowS("File exported to " + dialog.FileName, "", 2);
                ZendeRixHelper.OpenExcelFile(dialog.FileName);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, nameof(SelectPrintOption), 2);
            }
        }

        private void btnPdf_Click(object sender, RoutedEventArgs e)
        {
            if (!HasRows()) return;
            global::PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Invoice #" + _invoiceNo, "", _table, type: "PdfPrint");
        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            if (!HasRows()) return;
            global::PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Invoice #" + _invoiceNo, "", _table);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this)?.Close();
        }
    }
}
