/*
 * A one-field input dialog whose insert statement is supplied by the caller as two SQL fragments.
 * The escaped text from `t1` is placed between them as a single-quoted literal. The button and the
 * Enter key both run `work`, and `Fooretun` exposes the entered text.
 */
using System.Windows;
using System.Windows.Input;
using ZendeRix.cs;
using PelbeVan.cs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;

namespace PelbeVan
{
    public partial class new_item1
    {
        private readonly string sqlf;
        private readonly string sqll;

        public new_item1(string sql1, string sql2, string title)
        {
            InitializeComponent();
            sqlf = sql1;
            sqll = sql2;
            InitializeComponent();
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            work();
        }

        public void work()
        {
            // An empty entry shows a message and leaves the dialog open.
            if (t1.Text == "")
            {
                MessageBox1.ShowI("Add Item", "", 2);
            }
            else
            {
                // With "Box" typed, this runs `sqlf` + 'Box' + `sqll`.
                PelbeVanDb.MySQLWork(sqlf + "'" + MySql.Data.MySqlClient.MySqlHelper.EscapeString(t1.Text ?? "") + "'" + sqll, "Inserted");
                Close();
            }
        }

        public string Fooretun => t1.Text;

        private void t1_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter) work();
        }
    }
}
