/*
 * Shows a package item's name. On load the control takes an ItemsMain from its Tag, matches
 * UID.Text against that item's product details, and reads the matching Name from the items table
 * into ItemName.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using static ZendeRix.Models.ItemsModel;
using static ZendeRix.Models.PProduction;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.Items
{
    /// <summary>
    /// Interaction logic for UIPackageItems.xaml
    /// </summary>
    public partial class UIPackageItems : UserControl
    {
        ItemsMain _mainItem = new ItemsMain();
        public UIPackageItems()
        {
            InitializeComponent();
        }

        void Load()
        {

            var id = "";
            // All with an always-true lambda visits every match, so id ends as the last matching
            // PrdId, or stays empty if none match.
            _mainItem.moredetails.prdmore.Where(y => y.PrdId == UID.Text).All(x =>
            {
                id = x.PrdId;
                return true;
            });
           MessageBox1.ShowS(id, "", 2);


            // id is escaped before being quoted into the SQL; a null result or zero rows leaves
            // ItemName unchanged.
            var dt = PelbeVanDb.MySQLSelectAda($"select Name from items where UID = '{MySql.Data.MySqlClient.MySqlHelper.EscapeString(id ?? "")}'", "");
            if (dt == null) return;
            if (dt.Rows.Count == 0) return;

            foreach(System.Data.DataRow row in dt.Rows)
            {
                ItemName.Text = row["Name"].ToString();
            }

        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Tag must hold an ItemsMain here, since Load reads _mainItem.moredetails.
            _mainItem = this.Tag as ItemsMain;
            Load();
        }
    }
}
