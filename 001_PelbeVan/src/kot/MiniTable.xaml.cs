/*
 * Window showing table selection for an invoice, bound to the given InvoiceMainDatas. On load its
 * tab headers are collapsed, so only the first tab's content shows. The manage button edits
 * floors, then reloads the embedded table selector.
 */
using MaterialDesignThemes.Wpf;
using ZendeRix.Models.SalesModel;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.kot
{
    /// <summary>
    /// Interaction logic for MiniTable.xaml
    /// </summary>
    public partial class MiniTable : Window
    {
        public MiniTable(InvoiceMainDatas _mw)
        {
            InitializeComponent();
            this.DataContext = _mw;
        }
        private async void TableManageBtn_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the floor manager closes, so the reloads that follow, first
            // floors and then active tables, pick up its changes.
            new PelbeVan.Dialogs.PelbeVanDialogHost(new PelbeVan.Restaurant.ManageFloor()).ShowDialog();
            await ucTableSelection.LoadFloor();
            await ucTableSelection.ActiveTables();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            tabHide();

        }

        public void tabHide()
        {
            Style tabHeaderStyle = new Style();
            tabHeaderStyle.Setters.Add(new Setter(UIElement.VisibilityProperty, Visibility.Collapsed));
            tbc.ItemContainerStyle = tabHeaderStyle;
            tbc.SelectedIndex = 0;
        }

        private void btnDone_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
