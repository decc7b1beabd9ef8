/*
 * Prompt that edits a chair name. The box starts with the passed value fully selected and focused,
 * so typing replaces it. Enter or the button accepts with DialogResult true, and the caller reads
 * the result through Foo.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySql.Data.MySqlClient;
using System.Windows.Threading;
using ZendeRix.cs;

namespace PelbeVan.kot
{
    /// <summary>
    /// Interaction logic for chairName.xaml
    /// </summary>
    public partial class chairName : Window 
    {
        public chairName(string val)
        {

            InitializeComponent();
            txtChairName.Text = val;
        }
        private void price_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                DialogResult = true;
            }
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        /// <summary>
        /// Reads the text box on each call, so it holds the edit even when the dialog was
        /// cancelled.
        /// </summary>
        public string Foo
        {
            get { return txtChairName.Text; }
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtChairName.SelectAll();
            txtChairName.Focus();
        }
    }
}
