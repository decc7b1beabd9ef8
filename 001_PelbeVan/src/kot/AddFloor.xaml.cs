/*
 * Dialog that adds a floor. Pressing Enter in the name box or clicking the button inserts a row
 * into the floors table with the typed name and a zoom of 100, then closes with DialogResult true.
 * An empty name shows an error instead.
 */
using MaterialDesignThemes.Wpf;
using MySql.Data.MySqlClient;
using ZendeRix.cs;
using System.Windows;
using System.Windows.Input;

namespace PelbeVan.kot
{
    /// <summary>
    /// Interaction logic for AddFloor.xaml
    /// </summary>
    public partial class AddFloor : Window
    {
        readonly System.Windows.Window _form;
        public AddFloor(System.Windows.Window owner)
        {
            InitializeComponent();
            _form = owner;
        }

        private void txtFloorName_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                InsertFloor();
            }
        }
        public void InsertFloor()
        {
            if (!string.IsNullOrEmpty(txtFloorName.Text))
            {
                // The name goes through MySqlHelper.EscapeString before it is placed inside the
                // quoted literal. A name made only of spaces is not empty and is inserted as
                // typed.
                PelbeVanDb.MySQLWork("INSERT INTO `floors` (`name`, `zoom`) VALUES ('" + MySqlHelper.EscapeString(txtFloorName.Text) + "', '100');");
                DialogResult = true;
            }
            else
            {
                tbError.Text = "Floor name is empty...!!!";
            }
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            InsertFloor();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtFloorName.Focus();
        }
    }
}
