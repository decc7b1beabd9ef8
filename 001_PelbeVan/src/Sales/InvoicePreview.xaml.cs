/*
 * Opens an existing invoice in a preview window driven by an InvoicePreviewVM. The constructor
 * copies its arguments into fields and into the view model, wires the close, reload and bill-mode
 * callbacks, binds the view model, and only then loads data. Reloading or switching bill mode does
 * not refresh this window: it opens a new InvoicePreview and closes the current one.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Windows;
global using System.Windows.Controls;
global using PelbeVan.Controls;
global using ZendeRix.Constants;
global using ZendeRix.Models;

using System.Windows.Controls.Primitives;
using static ZendeRix.Models.Sales;

namespace PelbeVan.Sales
{
    /// <summary>
    /// Interaction logic for InvoicePreview.xaml
    /// </summary>
    public partial class InvoicePreview
    {
        /// <summary>
        /// These fields keep the constructor arguments so the reload and bill-mode callbacks can
        /// rebuild a window with the same settings.
        /// </summary>
        private readonly string _invoiceno;
        private readonly BillMode _title;
        private readonly string _mainTable;
        private readonly bool _editPower;
        private readonly bool _disablePower;
        private readonly bool _splitPower;
        private readonly bool _isConverted;
        private readonly bool _fromTrash;
        private readonly bool _readOnlyPreview;
        private readonly string _previewConnectionString;

        private ZendeRix.VM.InvoicePreviewVM VM = new ZendeRix.VM.InvoicePreviewVM();

        public InvoicePreview(string invoiceno, BillMode title, string mainTable, bool editPower, bool disablePower, bool splitPower, bool isConverted, bool fromTrash, bool readOnlyPreview = false, string previewConnectionString = null)
        {
            InitializeComponent();
            _invoiceno = invoiceno;
            _title = title;
            _mainTable = mainTable;
            _editPower = editPower;
            _disablePower = disablePower;
            _splitPower = splitPower;
            _isConverted = isConverted;
            _fromTrash = fromTrash;
            _readOnlyPreview = readOnlyPreview;
            _previewConnectionString = previewConnectionString;

            VM.SetPreviewInvoiceNo(invoiceno);
            // The pin flag is set, then both InvoiceNo and InvoiceNoTemp get the same number.
            VM.InvoiceMain.PinExistingInvoiceNo = true;
            VM.InvoiceMain.InvoiceNo = invoiceno;
            VM.InvoiceMain.InvoiceNoTemp = invoiceno;
            VM.InvoiceMain.Table = mainTable;
            VM.BillMode = title;
            VM.EditPower = editPower;
            VM.DisablePower = disablePower;
            VM.SplitPower = splitPower;
            VM.IsConverted = isConverted;
            VM.fromTrash = fromTrash;
            VM.ReadOnlyPreview = readOnlyPreview;
            VM.PreviewConnectionString = previewConnectionString;
            VM.CloseFn = () => Close();
            // Reload shows a new window with every stored argument and this window's Title before
            // closing this one.
            VM.ReloadFn = () => { new InvoicePreview(_invoiceno, _title, _mainTable, _editPower, _disablePower, _splitPower, _isConverted, _fromTrash, _readOnlyPreview, _previewConnectionString) { Title = Title }.Show(); Close(); };
            // Only the invoice number and bill mode change here; the table, flags and connection
            // string carry over.
            VM.BillModeChangedFn = (newInvoiceNo, newBillMode) =>
            {
                new InvoicePreview(newInvoiceNo, newBillMode, _mainTable, _editPower, _disablePower, _splitPower, _isConverted, _fromTrash, _readOnlyPreview, _previewConnectionString) { Title = Title }.Show();
                Close();
            };

            DataContext = VM;

            // Loading runs last, after all flags, callbacks and the DataContext are set.
            VM.LoadInitialize();
        }
    }
}
