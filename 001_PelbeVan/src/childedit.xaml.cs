using System.Windows;
using System.Windows.Input;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ZendeRix.cs;
using TextBox = System.Windows.Controls.TextBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Button = System.Windows.Controls.Button;

namespace PelbeVan
{
    /// <summary>
    ///     Interaction logic for ChildEdit.xaml
    /// </summary>
    public partial class ChildEdit
    {
        /// <summary>
        /// Set once from the constructor; the update itself filters on idtxt, which load fills from
        /// the database.
        /// </summary>
        private readonly string id = "";

        /// <summary>
        /// Order matters: the unit list must exist before load sets qtyin.Text, and calc needs
        /// price and Tax already loaded.
        /// </summary>
        public ChildEdit(string uid)
        {
            id = uid;
            InitializeComponent();
            loadqunin();
            load(uid);
            calc();
        }

        private static string Esc(string value) => MySql.Data.MySqlClient.MySqlHelper.EscapeString(value ?? "");
        
        public void load(string uid)
        {
            // Each field is fetched with its own query against the same id.
            idtxt.Text = PelbeVanDb.MySQLString("SELECT id FROM codeadv where id='" + Esc(uid) + "';");
            code.Text = PelbeVanDb.MySQLString("SELECT Code FROM codeadv where id='" + Esc(uid) + "';");
            nametxt.Text = PelbeVanDb.MySQLString("SELECT Name FROM codeadv where id='" + Esc(uid) + "';");
            AliasTxt.Text = PelbeVanDb.MySQLString("SELECT Alias FROM codeadv where id='" + Esc(uid) + "';");
            mrp.Text = PelbeVanDb.MySQLString("SELECT mrp FROM codeadv where id='" + Esc(uid) + "';");
            qty.Text = PelbeVanDb.MySQLString("SELECT qty FROM codeadv where id='" + Esc(uid) + "';");
            price.Text = PelbeVanDb.MySQLString("SELECT  price FROM codeadv where id='" + Esc(uid) + "';");
            price_Copy.Text = PelbeVanDb.MySQLString("SELECT price1 FROM codeadv where id='" + Esc(uid) + "';");
            price_Copy1.Text = PelbeVanDb.MySQLString("SELECT price2 FROM codeadv where id='" + Esc(uid) + "';");
            // The tax rate comes from the parent item joined through maincode, not from the
            // variant row.
            Tax.Text = PelbeVanDb.MySQLString("select i.VAT as 'vat' from codeadv c left join items i on c.maincode = i.UID where c.id = '" + Esc(uid) + "';");
            qtyin.Text = PelbeVanDb.MySQLString("SELECT qtyin FROM codeadv where id='" + Esc(uid) + "';");
            Size1.Text = PelbeVanDb.MySQLString("SELECT size FROM codeadv where id='" + Esc(uid) + "';");
           
        }

        private void calc()
        {
            // SWPrice is the tax-inclusive shelf price shown from the stored price and the parent
            // item's tax rate.
            SWPrice.Text = ZendeRixHelper.TaxCalc(ZendeRixHelper.ToDouble(price.Text), ZendeRixHelper.ToDouble(Tax.Text))
                .ToString();
        }

        public void loadqunin()
        {
            System.Data.DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT * FROM  `quntityin`; ");
            qtyin.Items.Clear();
            foreach (System.Data.DataRow d in dt.Rows)
            {
                qtyin.Items.Add(d["Quntityin"].ToString());
            }
        
            // Defaults to the last unit; with no rows this sets -1, meaning no selection, and load
            // may overwrite the text afterwards.
            qtyin.SelectedIndex = qtyin.Items.Count - 1;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Marks the row with verify='Update' on every save, and the WHERE uses the id read
            // back at load, not the constructor argument.
            PelbeVanDb.MySQLWork("UPDATE `codeadv` SET size='" + Esc(Size1.Text) + "',verify='Update', `Code`='" + Esc(code.Text) + "',  `Name`='" + Esc(nametxt.Text) + "',`Alias`='" + Esc(AliasTxt.Text) + "', `price`='" + Esc(price.Text) + "',`price1`='" + Esc(price_Copy.Text) + "',`price2`='" + Esc(price_Copy1.Text) + "', `qty`='" + Esc(qty.Text) + "', `qtyin`='" + Esc(qtyin.Text) + "', `mrp`='" + Esc(mrp.Text) + "' WHERE `id`='" + Esc(idtxt.Text) + "';","Updated");
            Close();
        }

        /// <summary>
        /// Editing the shelf price works backwards to the stored price using the same tax rate, so
        /// the two boxes stay in step.
        /// </summary>
        private void SWPrice_LostFocus(object sender, RoutedEventArgs e)
        {
            price.Text = ZendeRixHelper.ReverseCalc(ZendeRixHelper.ToDouble(SWPrice.Text), ZendeRixHelper.ToDouble(Tax.Text)).ToString();
        }
        private void NextTab(object sender, KeyEventArgs e)
        {
            // Enter moves to the next field, giving keyboard entry the same flow as Tab.
            if (e.Key == Key.Enter)
            {
                //Create a "keyboard" traversal request to move to the next control.
                //This will not work on tabitems as they need CTRL+TAB.
                System.Windows.Input.TraversalRequest tRequest = new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next);

                //Get the element with the current keyboard focus.
                //We cannot use the sender as that is the element that originally
                //received the event, which may be different from the element with the
                //current focus.
                System.Windows.UIElement keyboardFocus = System.Windows.Input.Keyboard.FocusedElement as System.Windows.UIElement;

                //If we have to current focus, then use it to move the focus forwards.
                if (keyboardFocus != null)
                {
                    keyboardFocus.MoveFocus(tRequest);
                }

                //Mark the original sender of the event as handled as we are going to do
                //the processing of this event.
                e.Handled = true;
            }
        }
    }
}
