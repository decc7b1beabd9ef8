/*
 * Shows a print preview that builds a flow document from up to four DataTables and optional Grids,
 * lets the user choose which table columns appear, and then prints it or saves it through the
 * "Save as PDF" printer. The constructor only stores its inputs. Window_Loaded then builds one
 * checkbox per column, renders the preview, fills the printer lists and selects the first page
 * type, whose handler sets the page size and renders again. Columns are hidden by removing them
 * from copies of the stored tables, so Reset can show every column again. Page size, margins and
 * font size live on the shared _PrintList object, which is also the DataContext and is disposed
 * when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using PelbeVan.cs;
using ZendeRix.Models;
using static ZendeRix.cs.PelbeVanHelper1;
using static ZendeRix.Models.SettingsModel;
using static ZendeRix.Models.PrintDesignModel;

namespace PelbeVan.Utilities
{
    /// <summary>
    /// Interaction logic for PrintPreview.xaml
    /// </summary>
    public partial class PrintPreview : Wpf.Ui.Controls.FluentWindow
    {
        /// <summary>
        /// Lower-cased in the constructor. Only "pdfprint" is tested, and it makes the window save
        /// and close as soon as it loads.
        /// </summary>
        private string _PrintType;
        private string _Heading;
        private string _SubHeading;
        /// <summary>
        /// May be null. DocumentReader stops at the first null table, so a non-null table after a
        /// null one gets no checkboxes and is always rendered with every column.
        /// </summary>
        private DataTable _dt1;
        private DataTable _dt2;
        private DataTable _dt3;
        private DataTable _dt4;
        /// <summary>
        /// The document never receives these stored instances, because LoadPreview passes fresh
        /// cloneElement results on every render.
        /// </summary>
        private Grid _grid1;
        private Grid _grid2;
        private Grid _grid3;
        private Grid _grid4;
        /// <summary>
        /// Passed unchanged to CreateReportFlowDocument on every render.
        /// </summary>
        private int _col;
        /// <summary>
        /// Names of columns whose checkbox starts unchecked; a null list from the caller becomes an
        /// empty one.
        /// </summary>
        private List<string> _dt1ColHide = [];
        private List<string> _dt2ColHide = [];
        private List<string> _dt3ColHide = [];
        private List<string> _dt4ColHide = [];

        /// <summary>
        /// Only stores the arguments. Checkboxes, printers and the first render wait for
        /// Window_Loaded, when the named controls are ready.
        /// </summary>
        public PrintPreview(string PrintType, string Heading = "", string SubHeading = "", string json = "",
            DataTable? dt1 = null, DataTable? dt2 = null, DataTable? dt3 = null, DataTable? dt4 = null,
            Grid? grid1 = null, Grid? grid2 = null, Grid? grid3 = null, Grid? grid4 = null,
            int col = 1, List<string>? dt1ColHide = null, List<string>? dt2ColHide = null,
            List<string>? dt3ColHide = null, List<string>? dt4ColHide = null)
        {
            InitializeComponent();
            // The window binds to the shared _PrintList, the same object whose page width and
            // height the handlers below overwrite.
            DataContext = _PrintList;
            _PrintType = PrintType.ToLower();
            _Heading = Heading;
            _SubHeading = SubHeading;
            _dt1 = dt1!;
            _dt2 = dt2!;
            _dt3 = dt3!;
            _dt4 = dt4!;
            _grid1 = PelbeVan.cs.PelbeVanHelper1.cloneElement<Grid>(grid1);
            _grid2 = PelbeVan.cs.PelbeVanHelper1.cloneElement<Grid>(grid2);
            _grid3 = PelbeVan.cs.PelbeVanHelper1.cloneElement<Grid>(grid3);
            _grid4 = PelbeVan.cs.PelbeVanHelper1.cloneElement<Grid>(grid4);
            _col = col;
            _dt1ColHide = dt1ColHide == null ? [] : dt1ColHide;
            _dt2ColHide = dt2ColHide == null ? [] : dt2ColHide;
            _dt3ColHide = dt3ColHide == null ? [] : dt3ColHide;
            _dt4ColHide = dt4ColHide == null ? [] : dt4ColHide;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Order matters: the checkboxes must exist before LoadPreview reads them. The first
            // render also turns a zero PageWidth into 794, so setPage's 300 fallback does not
            // apply on this path.
            DocumentReader();
            LoadPreview();
            setPage();
            LoadPrinterList();
            SetShopDetails();
            FindPrinter();

            // Setting the index raises cmbPageType_SelectionChanged, which sets the page size and
            // renders again.
            cmbPageType.SelectedIndex = 0;

            if (_PrintType == "pdfprint")
            {
                // save_pdf already closes the window itself.
                save_pdf();
                this.Close();
            }
        }

        private void FindPrinter()
        {
            cmbPrinters.Items.Clear();
            List<string> InstalledPrimters = PelbeVan.cs.PelbeVanHelper1.InstalledPrinterNames();
            foreach (string iList in InstalledPrimters)
            {
                cmbPrinters.Items.Add(iList);

                // Preselects the printer stored as BillPrinter1 in _PelbevanSet.
                if (iList == _PelbevanSet.BillPrinter1)
                {
                    cmbPrinters.Text = iList;
                }
            }
        }

        private void cmbPrinters_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbPrinters.SelectedItem == null) { return; }
            // Reloads the paper list. Only the name "A4" preselects an entry, so a real printer
            // name leaves no paper size selected.
            FindPaperSizes(cmbPrinters.Text.ToString());
        }

        private void FindPaperSizes(string printerName)
        {
            cmbPaperSizes.Items.Clear();
            // The list does not depend on the printer; printerName only decides whether the A4
            // entry gets selected.
            List<PelbeVanPaperSize> paperSizes = ZendeRix.cs.PelbeVanHelper1.PaperSizes();
            foreach (PelbeVanPaperSize PSList in paperSizes)
            {
                ComboBoxItem PaperSize = new ComboBoxItem();
                PaperSize.Content = PSList.PaperName;
                // The whole PelbeVanPaperSize goes in Tag. With SelectedValuePath="Tag",
                // SelectedValue in cmbPaperSizes_SelectionChanged returns it.
                PaperSize.Tag = PSList;
                cmbPaperSizes.Items.Add(PaperSize);
                // Selecting this entry raises cmbPaperSizes_SelectionChanged, which applies the A4
                // width and height.
                if (printerName == "A4" && PSList.PaperName == "A4")
                {
                    cmbPaperSizes.SelectedItem = PaperSize;
                }
            }
        }

        private void setPage()
        {
            // The 300 fallback applies only while the width is still zero. The font size is reset
            // to 12 on every call before the rebuild.
            if (_PrintList.PageWidth == 0) { _PrintList.PageWidth = 300;}
            _PrintList.fontsize = 12;

            LoadPreview();

        }

        private void LoadPreview(DataTable dd1, DataTable? dd2 = null, DataTable? dd3 = null, DataTable? dd4 = null)
        {
            Thickness PageMargin = new(1, 1, 1, 1);
            if (_PrintList.PageWidth == 0) { _PrintList.PageWidth = 794; }
            // Passing clones keeps the stored grids out of every built document, so each rebuild
            // can reuse them.
            flowDocViewer.Document = PrintBulid.CreateReportFlowDocument(_Heading, _SubHeading, PageMargin, dd1, dd2, dd3, dd4, PelbeVan.cs.PelbeVanHelper1.cloneElement<Grid>(_grid1), PelbeVan.cs.PelbeVanHelper1.cloneElement<Grid>(_grid2), PelbeVan.cs.PelbeVanHelper1.cloneElement<Grid>(_grid3), PelbeVan.cs.PelbeVanHelper1.cloneElement<Grid>(_grid4), _col, _PrintList.PageWidth);
            // Sets the width on the new document too, so the viewer lays out pages at
            // _PrintList.PageWidth.
            flowDocViewer.Document.PageWidth = _PrintList.PageWidth;
        }

        public string LoadDetails(string data)
        {
            // Reads a property of _PelbevanSet by name through reflection. An unknown name
            // (GetProperty returns null) or a null value throws NullReferenceException instead of
            // returning a string.
            var dataProperty = typeof(MSet).GetProperty(data);
            return dataProperty!.GetValue(_PelbevanSet, null)!.ToString()!;
        }

        private void SetShopDetails()
        {
            var shopNamelength = _PelbevanSet.ShopName.ToCharArray();

            TextBox sht = new TextBox();
            sht.Text = _PelbevanSet.ShopName;
        }

        /// <summary>
        /// Opens the page setup dialog modally; no new render follows when the dialog closes.
        /// </summary>
        private void menuPageSetup_Click(object sender, RoutedEventArgs e)
        {
            PrintPreviewPageSetup PrintPageSettings = new();
            PrintPageSettings.ShowDialog();
        }

        // true if the column holds any value other than blank or "0"
        private bool FindEmptyColumn(DataTable dataTable, string ColumnName)
        {
            // DBNull prints as "", so nulls count as blank. Example: "", "0", " " gives false,
            // while "", "5" gives true. An empty table makes All true, so the result is false and
            // the column starts unchecked.
            return !dataTable.AsEnumerable().All(row =>
                      string.IsNullOrWhiteSpace(row[ColumnName].ToString()) || row[ColumnName].ToString() == "0");
        }

        private void DocumentReader()
        {
            CheckTableHead1.Children.Clear();
            CheckTableHead2.Children.Clear();
            CheckTableHead3.Children.Clear();
            CheckTableHead4.Children.Clear();


            // Each later table is reached only if every earlier one is non-null.
            if (_dt1 == null) { return; }

            var DataTable1 = _dt1;

            foreach (DataColumn data in DataTable1.Columns)
            {
                CheckBox checkBox = new CheckBox
                {
                    Content = data.ColumnName.ToString()
                };
                CheckTableHead1.Children.Add(checkBox);
                checkBox.FontSize = 15;
                checkBox.Margin = new Thickness(0, 5, 0, 2.5);
                // A column starts checked only when it is not in the hide list and holds at least
                // one value other than blank or "0".
                checkBox.IsChecked = !_dt1ColHide.Contains(data.ColumnName.ToString()) && FindEmptyColumn(DataTable1, data.ColumnName.ToString())? true: false;
                // The DataColumn goes in Tag; LoadPreview turns it back into a column name with
                // ToString.
                checkBox.Tag = data;
                flowDocViewer.DataContext = checkBox;

            }

            if (_dt2 == null) { return;}

            var DataTable2 = _dt2;

            foreach (DataColumn data in DataTable2.Columns)
            {
                CheckBox checkBox = new CheckBox();
                checkBox.Content = data.ColumnName.ToString();
                CheckTableHead2.Children.Add(checkBox);
                checkBox.FontSize = 15;
                checkBox.Margin = new Thickness(0, 5, 0, 2.5);
                checkBox.IsChecked = !_dt2ColHide.Contains(data.ColumnName.ToString()) && FindEmptyColumn(DataTable2, data.ColumnName.ToString()) ? true : false;
                checkBox.Tag = data;
                flowDocViewer.DataContext = checkBox;
            }
            if (_dt3 == null) { return; }

            var DataTable3 = _dt3;

            foreach (DataColumn data in DataTable3.Columns)
            {
                CheckBox checkBox = new CheckBox();
                checkBox.Content = data.ColumnName.ToString();
                CheckTableHead3.Children.Add(checkBox);
                checkBox.FontSize = 15;
                checkBox.Margin = new Thickness(0, 5, 0, 2.5);
                checkBox.IsChecked = !_dt3ColHide.Contains(data.ColumnName.ToString()) && FindEmptyColumn(DataTable3, data.ColumnName.ToString()) ? true : false;
                checkBox.Tag = data;
                flowDocViewer.DataContext = checkBox;
            }
            if (_dt4 == null) { return; }

            var DataTable4 = _dt4;

            foreach (DataColumn data in DataTable4.Columns)
            {
                CheckBox checkBox = new CheckBox();
                checkBox.Content = data.ColumnName.ToString();
                CheckTableHead4.Children.Add(checkBox);
                checkBox.FontSize = 15;
                checkBox.Margin = new Thickness(0, 5, 0, 2.5);
                checkBox.IsChecked = !_dt4ColHide.Contains(data.ColumnName.ToString()) && FindEmptyColumn(DataTable4, data.ColumnName.ToString()) ? true : false;
                checkBox.Tag = data;
                flowDocViewer.DataContext = checkBox;
            }
        }

        /// <summary>
        /// Renders again using the current checkbox states.
        /// </summary>
        private void submitButton_Click(object sender, RoutedEventArgs e)
        {
            LoadPreview();
        }

        public void LoadPreview()
        {
            // A null table becomes an empty DataTable, so the render always gets four tables.
            // Non-null tables are copied, so removing columns leaves the stored tables whole.
            DataTable dt1 = new();
            if (_dt1 != null) { dt1 = _dt1.Copy();}

            DataTable dt2 = new();
            if (_dt2 != null) { dt2 = _dt2.Copy();}

            DataTable dt3 = new();
            if (_dt3 != null) { dt3 = _dt3.Copy(); }

            DataTable dt4 = new();
            if (_dt4 != null) { dt4 = _dt4.Copy(); }

            foreach (CheckBox data in CheckTableHead1.Children)
            {
                // For a column without an Expression, DataColumn.ToString returns ColumnName, so
                // Remove finds the same column in the copy.
                string colname = data.Tag.ToString()!;

                if (data.IsChecked == false)
                {
                    dt1.Columns.Remove(colname);
                }
            }

            foreach (CheckBox data in CheckTableHead2.Children)
            {
                string colname = data.Tag.ToString()!;

                if (data.IsChecked == false)
                {
                    dt2.Columns.Remove(colname);
                }
            }

            foreach (CheckBox data in CheckTableHead3.Children)
            {
                string colname = data.Tag.ToString()!;

                if (data.IsChecked == false)
                {
                    dt3.Columns.Remove(colname);
                }
            }

            foreach (CheckBox data in CheckTableHead4.Children)
            {
                string colname = data.Tag.ToString()!;

                if (data.IsChecked == false)
                {
                    dt4.Columns.Remove(colname);
                }
            }

            LoadPreview(dt1, dt2, dt3, dt4 );
        }

        private void btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Checks every box, including columns that started unchecked because of a hide list or
            // no values.
            foreach (CheckBox data in CheckTableHead1.Children)
            {
                data.IsChecked = true;
            }

            foreach (CheckBox data in CheckTableHead2.Children)
            {
                data.IsChecked = true;
            }

            foreach (CheckBox data in CheckTableHead3.Children)
            {
                data.IsChecked = true;
            }

            foreach (CheckBox data in CheckTableHead4.Children)
            {
                data.IsChecked = true;
            }

            // Renders the stored tables themselves, so all columns show. Unlike LoadPreview(), a
            // null stored table is passed on as null.
            LoadPreview(_dt1, _dt2, _dt3, _dt4);
        }


        private void LoadPrinterList()
        {
            // Fills the menu with one item per installed printer; no click handler is attached
            // here.
            menuPrinter.Items.Clear();
            List<string> InstalledPrimters = PelbeVan.cs.PelbeVanHelper1.InstalledPrinterNames();
            foreach (string iList in InstalledPrimters)
            {
                MenuItem _SettingMenuBillPrinter = new MenuItem
                {
                    Header = iList,
                    Foreground = System.Windows.Media.Brushes.Black,
                    Background = System.Windows.Media.Brushes.White
                };
                menuPrinter.Items.Add(_SettingMenuBillPrinter);
            }

        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            save_pdf();

        }

        /// <summary>
        /// Prints the current document to the printer named "Save as PDF" with the margins and page
        /// size from _PrintList.
        /// </summary>
        protected void save_pdf()
        {

            try
            {
                Thickness printMargin = new Thickness(_PrintList.marginLeft, _PrintList.marginTop, _PrintList.marginRight, _PrintList.marginBottom);

                PrintBulid.PrintFlowDocument("Save as PDF", flowDocViewer.Document, printMargin,
                     _PrintList.PageWidth, _PrintList.PageHeight);

                // The confirmation shows only if PrintFlowDocument returned without throwing.
                MessageBox1.ShowI("Save document", "", 2);


            }
            catch (Exception ex)
            {
                // Errors are only passed to MessageBox1.Debug; the window closes either way.
                MessageBox1.Debug(ex.Message, "save_pdf");
            }
            this.Close();

        }

        private void btnPrint_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (cmbPageType.SelectedItem == null) { return; }

                // "continues" prints one page as tall as the whole content. UpdateLayout refreshes
                // RenderSize and PageCount first; for example, a rendered height of 500 over 3
                // pages gives a PageHeight of 1500.
                if (cmbPageType.SelectedValue.ToString() == "continues")
                {
                    flowDocViewer.UpdateLayout();
                    _PrintList.PageHeight = Convert.ToInt32(flowDocViewer.RenderSize.Height * flowDocViewer.PageCount);
                }

                Thickness printMargin = new Thickness(_PrintList.marginLeft, _PrintList.marginTop, _PrintList.marginRight, _PrintList.marginBottom);

                PrintBulid.PrintFlowDocument(this.cmbPrinters.Text, flowDocViewer.Document, printMargin, 
                                            _PrintList.PageWidth, _PrintList.PageHeight);

                // Closes only after a successful print. On an exception the message is shown and
                // the window stays open.
                this.Close();

            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message, "", 2);
            }

        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Releases the shared _PrintList when the window closes.
            _PrintList.Dispose();
        }

        private void cmbPageType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbPageType.SelectedItem == null) {  return; }

            if (cmbPageType.SelectedValue.ToString() == "fixedsize")
            {
                cmbPaperSizes.SelectedIndex = 0;
                cmbPaperSizes.IsEnabled = true;
                // Repopulating selects A4, whose handler sets width and height before setPage
                // renders.
                FindPaperSizes("A4");
            }
            else
            {
                cmbPaperSizes.IsEnabled = false ;
                cmbPaperSizes.SelectedItem = null;
                // Any other page type uses a width of 80 mm and a height of 297 mm, converted with
                // mm2pix, and disables the paper list.
                _PrintList.PageWidth = ZendeRix.cs.PrintBulid.mm2pix(80);
                _PrintList.PageHeight = ZendeRix.cs.PrintBulid.mm2pix(297);
            }
            // Renders again with the new page size.
            setPage();
        }

        private void cmbPaperSizes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cmbPaperSizes.SelectedItem == null) { return; }

            // SelectedValue is the PelbeVanPaperSize stored in the item's Tag. Its millimetre
            // width and height are converted to pixels.
            PelbeVanPaperSize PaperSizeData = cmbPaperSizes.SelectedValue as PelbeVanPaperSize;  
            _PrintList.PageWidth = ZendeRix.cs.PrintBulid.mm2pix(PaperSizeData!.Width);
            _PrintList.PageHeight = ZendeRix.cs.PrintBulid.mm2pix(PaperSizeData!.Height);
            setPage();
        }

    }
}
