/*
 * Edits a subscription item and saves it as a row of the `items` table. The window binds to the
 * object returned by ShallowCopy(true) on the item it is given. The user adds booking slots and
 * detail tags to moredetails.Sub and can translate the title-cased name into a nickname. The
 * caller sets updatef before saving to choose between adding and replacing. saveall serialises
 * moredetails to JSON and builds one SQL text from it: for a new item it takes the next UID from
 * the table, for an update it deletes the row with the same UID before inserting.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Cache;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Microsoft.Win32;
using Newtonsoft.Json;
using RestSharp;
using RestSharp.Authenticators;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM;
using static PelbeVan.cs.RawPrinterHelper;
using CheckBox = System.Windows.Controls.CheckBox;
using DataGrid = System.Windows.Controls.DataGrid;
using Path = System.IO.Path;
using MessageBoxButton = ZendeRix.Constants.MessageBoxButton;
using MessageBoxImage = ZendeRix.Constants.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using ComboBox = System.Windows.Controls.ComboBox;
using ListViewItem = System.Windows.Controls.ListViewItem;
using Point = System.Windows.Point;
using System.Windows.Input;
using WooCommerceNET;
using ZendeRix.Models.SalesModel;
using ZendeRix.Constants;
using NPOI.POIFS.Crypt;
using MaterialDesignThemes.Wpf;
using System.Text.Json.Nodes;
using static ZendeRix.Models.ItemsModel;
using System.Windows.Interop;
using ZendeRix.VM.Settings;
using System.Windows.Markup;
using MySqlX.XDevAPI.Common;
using PelbeVan.UI.Purchase;
using Button = System.Windows.Controls.Button;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Mysqlx.Expr;
using System.Globalization;
using Org.BouncyCastle.Bcpg;
using System.Runtime.Intrinsics.X86;
using static System.Net.WebRequestMethods;
using System.Net.Mail;
using Org.BouncyCastle.Asn1.Pkcs;

namespace PelbeVan.Service
{
    /// <summary>
    /// Interaction logic for WdSubscription.xaml
    /// </summary>
    public partial class WdSubscription : Window
    {
        /// <summary>
        /// The constructor replaces this initial instance with the copy it binds.
        /// </summary>
        ItemsMain _ItemMain = new ItemsMain();
        /// <summary>
        /// Public flag set by the caller: true makes saveall replace the row whose UID is in the
        /// uid box, false makes it allocate a new UID.
        /// </summary>
        public bool updatef;

        public WdSubscription(ItemsMain itemsMain)
        {
            InitializeComponent();

            // The DataContext is the object returned by ShallowCopy(true), not itemsMain itself,
            // so bindings and every handler work on that object.
            _ItemMain = itemsMain.ShallowCopy(true);
            this.DataContext = _ItemMain;
        }

        private void slotbtn_Click(object sender, RoutedEventArgs e)
        {
           // A copy of the working slot Slote goes into Slots, because Slote is disposed and its
           // day box cleared straight after, ready for the next entry.
           _ItemMain.moredetails.Sub.Slots.Add(_ItemMain.moredetails.Sub.Slote.ShallowCopy());
            _ItemMain.moredetails.Sub.Slote.Dispose();
            slotDay.Text = "";
            Units.Focus();
        }

        private async void Button_Click_13(object sender, RoutedEventArgs e)
        {
            // Falls back to English when no target language is picked.
            string torlanguage = "en";
            if (cmbToLang.SelectedItem != null)
            {
                torlanguage = cmbToLang.SelectedValue.ToString();
            }

            TextInfo txtInfo = new CultureInfo("en-US", false).TextInfo;
            TextInfo provider = CultureInfo.CurrentCulture.TextInfo;
            // Title-cases with fixed en-US rules whatever the machine culture is, e.g. "gold plan"
            // becomes "Gold Plan" before translation.
            string from_txt = txtInfo.ToTitleCase(SubName.Text);
            // The awaited translation from "en" is written both to the nickname box and to
            // StockDetails.nick.
            txtNick.Text = _ItemMain.moredetails.StockDetails.nick = await ZendeRix.cs.PelbeVanHelper1.TranslateText(from_txt, "en", torlanguage);
        }
        private void NextTab(object sender, KeyEventArgs e)
        {
            cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void chipTag_DeleteClick(object sender, RoutedEventArgs e)
        {

        }

        private void Detailsbtn_Click(object sender, RoutedEventArgs e)
        {
            // Blank or whitespace-only tags are rejected with a message; focus returns to the tag
            // box in both branches.
            if (!string.IsNullOrWhiteSpace(SubDeails.Text))
            {
                _ItemMain.moredetails.Sub.Det.Add(SubDeails.Text);
                SubDeails.Text = "";
                SubDeails.Focus();
            }
            else
            {
                SubDeails.Focus();
                MessageBox1.ShowN("Tag should not be empty");
            }
        }
        

        private void validity_DropDownClosed(object sender, EventArgs e)
        {

        }

        private void validity_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Maps the period code to the label for the count field, e.g. "M" gives "No.of Month";
            // any code other than D, M or Y falls back to days.
            if (_ItemMain.moredetails.Sub.Period != null && !string.IsNullOrWhiteSpace(_ItemMain.moredetails.Sub.Period))
            {
                if (_ItemMain.moredetails.Sub.Period == "D")
                {
                    _ItemMain.moredetails.val = "No.of Days";
                }
                else if (_ItemMain.moredetails.Sub.Period == "M")
                {
                    _ItemMain.moredetails.val = "No.of Month";
                }
                else if (_ItemMain.moredetails.Sub.Period == "Y")
                {
                    _ItemMain.moredetails.val = "No.of Year";
                }
                else
                {
                    _ItemMain.moredetails.val = "No.of Days";
                }

            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            saveall();
        }

        public void saveall()
        {
            try
            {
                JsonSerializerSettings settings = new JsonSerializerSettings();
                // Null and default-valued members are left out of the stored moredetails JSON.
                settings.NullValueHandling = NullValueHandling.Ignore;
                settings.DefaultValueHandling = DefaultValueHandling.Ignore;
                // An MRP of 0 is replaced by the tax-inclusive selling price, e.g. 0 becomes 118
                // when SellingPriceWtax is 118.
                if (_ItemMain.MRP == 0)
                    _ItemMain.MRP = _ItemMain.SellingPriceWtax;
                
                string s = "";
                
                try
                {
                    // New items get the largest UID plus one, with 1000 standing in when the table
                    // is empty: an empty table gives 1001, and a largest UID of 1050 gives 1051.
                    if (!updatef)
                        s = PelbeVanDb.MySQLString("SELECT COALESCE(MAX(UID),1000)+1 FROM  `items`;");
                }
                catch { }

                string t = "";
                string u = "";
                if (updatef)
                {
                    t = "Item Updated";
                    // The delete is prefixed to the INSERT below, so both statements go to
                    // MySQLWork as one text and the row is replaced under the same UID.
                    u = "delete from `items` where `UID`='" + PelbeVanDb.MEs(uid.Text) + "';";
                    s = uid.Text;
                }
                else
                {
                    t = "Item Added";
                    // Puts the new UID in the uid box, because the INSERT reads the UID from that
                    // box, not from s.
                    uid.Text = s;
                }
                
                string json = JsonConvert.SerializeObject(_ItemMain.moredetails, settings);

                string bar = _ItemMain.plu;
               // Text values pass through MEs before being placed in quotes; Quantityin 'Nos',
               // porc 'Subscription' and isSale '1' are fixed for every subscription, and t is
               // handed to MySQLWork as the message text.
               PelbeVanDb.MySQLWork(u + "INSERT INTO `items` (`UID`, `Name`, `SellingPrice`, `VAT`,`Quantityin`,`moredetails`,`porc`,`isSale`,`MRP`,`plu`) VALUES('" + PelbeVanDb.MEs(uid.Text) + "', '" + PelbeVanDb.MEs(_ItemMain.Name) + "', '" + _ItemMain.SellingPrice.ToString() + "','" + _ItemMain.VAT.ToString() + "','Nos','" + PelbeVanDb.MEs(json) + "','Subscription','1','" + _ItemMain.MRP.ToString() + "','" + PelbeVanDb.MEs(bar) + "');", t, "");

                // Dispose and Close run only when the save succeeds; any exception shows a warning
                // and keeps the window open with its data.
                _ItemMain.moredetails.Dispose();
                _ItemMain.Dispose();
                this.Close();
            }
            catch (Exception err)
            {
                MessageBox1.ShowMD(err.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        private void cancelPackage_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            SubName.Focus();
        }
    }
}
