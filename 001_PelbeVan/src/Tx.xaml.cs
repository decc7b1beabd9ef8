using System.Windows;
using ZendeRix.Models.SalesModel;

namespace PelbeVan
{
    /// <summary>
    /// The description of one bill line (T on a bill line), edited in place on the line's
    /// moredetails; Cancel or closing the window puts the old text back.
    /// </summary>
    public partial class Tx : Window
    {
        private readonly InvoiceData _line;
        private readonly string _origDescription;
        private bool _accepted;

        public Tx(InvoiceData line)
        {
            _line = line ?? new InvoiceData();
            _origDescription = _line.moreDetails.descri;
            InitializeComponent();
            DataContext = _line;
            if (Application.Current?.MainWindow != null && Application.Current.MainWindow != this && Application.Current.MainWindow.IsLoaded)
                Owner = Application.Current.MainWindow;
            Loaded += (_, _) => { txtDescription.Focus(); txtDescription.CaretIndex = txtDescription.Text.Length; };
            Closing += (_, _) => { if (!_accepted) _line.moreDetails.descri = _origDescription; };
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            _accepted = true;
            _line.moreDetails.descri = (_line.moreDetails.descri ?? "").Trim();
            _line.inputchenge();
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
