/*
 * Holds three WPF controls for online store items. vmWooItems owns one AllMainOnlineModel, which
 * becomes its DataContext on load. Its buttons and search box pass that model, or the control's
 * Tag, to PelbeVanOnlineItemHelper, which loads items for the chosen store, and a bulk action
 * pushes local stock counts to WooCommerce products. GalnorioItems walks unsynced item rows, looks
 * up an image for each by name and posts each as a product to a remote API, logging each step to a
 * file and a status list. Its file writer is opened at the start of a run and closed at the end,
 * so logging only works inside a run. ordereditem only loads its XAML.
 */
using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RestSharp;

namespace PelbeVan.ViewModel.ECOMMERS
{
    public partial class ordereditem : UserControl
    {
        public ordereditem()
        {
            InitializeComponent();
        }
        private void Button_Click_204(object sender, RoutedEventArgs e)
        {
        }
    }

    public partial class vmWooItems : UserControl
    {
        public static int cx = 0;
        public string mode = "Blue";
        public string onlineURL = "";
        public string[] WooSettings;
        public string salestable = "sales_items";

        /// <summary>
        /// This one model instance is shared by every handler below, but it only becomes the
        /// DataContext in UserControl_Loaded, so bindings see it only after the control has loaded.
        /// </summary>
        ZendeRix.Models.UIModel.AllMainOnlineModel mainModel = new ZendeRix.Models.UIModel.AllMainOnlineModel();
        public vmWooItems()
        {
            InitializeComponent();
        }
        private void ItemNameTxt_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                // Enter moves focus to the next element the way Tab does, and marking the event
                // handled keeps handlers further up the tree from reacting to the same key.
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    System.Windows.Input.TraversalRequest tRequest = new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next);
                    System.Windows.UIElement? keyboardFocus = System.Windows.Input.Keyboard.FocusedElement as System.Windows.UIElement;
                    if (keyboardFocus != null)
                    {
                        keyboardFocus.MoveFocus(tRequest);
                    }
                    e.Handled = true;
                }
            }
            catch (System.Exception ex) { PelbeVan.cs.MessageBox1.ShowMD(ex.Message); }

        }
        private async void Button_Click_205(object sender, RoutedEventArgs e)
        {
            await ZendeRix.cs.PelbeVanOnlineItemHelper.LoadWooItemSearch(mainModel);
        }

        private void Button_Click_216(object sender, RoutedEventArgs e)
        {
            // After Dispose, the filtered list is rebuilt as a new list copied from the full
            // onlineitem collection, so the view shows every loaded item again.
            mainModel.mainitem.Dispose();
            mainModel.mainitem.FilterOnlineItem = mainModel.mainitem.onlineitem.ToList();
        }
        private async void Button_Click_206(object sender, RoutedEventArgs e)
        {
            // This handler passes the control's Tag instead of mainModel, and the as-cast yields
            // null when Tag is unset or holds some other type.
            await ZendeRix.cs.PelbeVanOnlineItemHelper.WooItemListCheck(Tag as ZendeRix.Models.UIModel.AllMainOnlineModel, true, false, false);
        }

        private async void Button_Click_ecwid(object sender, RoutedEventArgs e)
        {
            // This makes the same call with the same ECWID flag pattern (true,false,false) as the
            // handler above, again using Tag.
            await ZendeRix.cs.PelbeVanOnlineItemHelper.WooItemListCheck( Tag as ZendeRix.Models.UIModel.AllMainOnlineModel, true, false, false);
        }
        private async void loadonlineitems(object sender, RoutedEventArgs e)
        {
            await loadallonline();
        }
        /// <summary>
        /// Each store maps to its own flag pattern for WooItemListCheck: VALTERO (false,false,true),
        /// ECWID (true,false,false), WOO (false,true,false). Any other non-empty value disposes the
        /// item list instead. An empty selection only prompts the user.
        /// </summary>
        private async Task loadallonline()
        {
            if (!string.IsNullOrEmpty(mainModel.searchdetails.onlinestore))
            {
                var pe = mainModel.searchdetails.onlinestore;
                if (pe == "VALTERO")
                {
                    await ZendeRix.cs.PelbeVanOnlineItemHelper.WooItemListCheck(mainModel, false, false, true);

                }
                else if (pe == "ECWID")
                {
                    await ZendeRix.cs.PelbeVanOnlineItemHelper.WooItemListCheck(mainModel, true, false, false);
                }
                else if (pe == "WOO")
                {
                    await ZendeRix.cs.PelbeVanOnlineItemHelper.WooItemListCheck(mainModel, false, true, false);
                }
                else
                {
                    mainModel.mainitem.Dispose();
                }
            }
            else
            {
                PelbeVan.cs.MessageBox1.ShowI("Select a Online Store", "", 2);
            }
        }
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {

            DataContext = mainModel;
        }
        private void itemgrid_telvara_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (itemgrid_telvara.SelectedItem == null) return;
            // ShallowCopy gives the temp item its own top-level values, while any reference-type
            // members still point at the same objects as the selected grid row.
            mainModel.oitemsTemp = ((ZendeRix.Models.UIModel.dataItem)itemgrid_telvara.SelectedItem).ShallowCopy();
        }

        private void onlineitemsearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The returned task is not awaited, so each text change starts a new store load and
            // the handler returns before that load finishes.
            loadallonline();
        }
        private async void Button_Click_bulkstock(object sender, RoutedEventArgs e)
        {
            // The WooCommerce client is built from the server, key and secret stored in the shared
            // settings.
            WooCommerceNET.RestAPI rest = new WooCommerceNET.RestAPI(ZendeRix.Models.SettingsModel._PelbevanSet.ecom.woocom.WooServer, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.woocom.Wookey, ZendeRix.Models.SettingsModel._PelbevanSet.ecom.woocom.Woosecret);
            DataTable ressid = null;
            var query = "";
            // COALESCE turns a missing $.ecom.Woo.id into '', so comparing with '' leaves out items
            // that have no Woo id.
            var wooialas = "COALESCE(moredetails->> '$.ecom.Woo.id', '')";
            // This probe's result is only tested for null, which decides whether the full item
            // query below is built.
            var woo = ZendeRix.cs.PelbeVanDb.MySQLString("SELECT "+wooialas+" FROM items");
            if (woo != null)
            {
                // SellingPrice here includes VAT rounded to a whole number, for example 100 with
                // VAT 5 gives round(100 + 100*5/100) = 105. Only the wooid and Stock columns are
                // read in the loop below.
                query = "Select items.UID,items.Name,items.Description,round(items.SellingPrice + items.SellingPrice * items.VAT/100) AS 'SellingPrice',items.BuyingPrice,items.Quantityin,items.Disc,items.VAT,items.code,items.verify,v,x.id as 'category_id',y.id as 'SubCat', '' as 'Subsubcat',"+ wooialas + " as 'wooid',stock.Stock from items" +
                        " left join stock on items.UID = stock.uid" +
                        " left outer join (select id, Category from category)x on x.Category = items.Category" +
                        " left outer join (select * from maincat)y on y.category = items.main";
            }


            // Rows whose Woo id is missing or empty are left out, and grouping by UID gives one
            // row per item even when the joins match several rows.
            ressid = ZendeRix.cs.PelbeVanDb.MySQLSelectAda(query + " where "+ wooialas + "!='' group by UID;");
            if (rest == null) return;
            WooCommerceNET.WooCommerce.v3.WCObject wc = new WooCommerceNET.WooCommerce.v3.WCObject(rest);



            foreach (DataRow a in ressid.Rows)
            {
                if (rest == null) return;
                // Each row's Woo id becomes the product id and its stock count the new
                // stock_quantity; for example, wooid "123" and Stock "7" set product 123 to 7.
                // Updates run one after another because each is awaited.
                await wc.Product.Update((ulong)ZendeRix.cs.ZendeRixHelper.ConvertToInt(a["wooid"].ToString()), new WooCommerceNET.WooCommerce.v3.Product()
                {
                    stock_quantity = ZendeRix.cs.ZendeRixHelper.ConvertToInt(a["Stock"].ToString())});
            }
            PelbeVan.cs.MessageBox1.ShowMD("ok");
        }
    }
    public partial class GalnorioItems : UserControl
    {

        /// <summary>
        /// These writer fields are shared by WKitemsync, woolog and wklog, and they are valid only
        /// between opening and closing inside WKitemsync.
        /// </summary>
        System.IO.FileStream fs;
        System.IO.StreamWriter stmw;

        public GalnorioItems()
        {
            InitializeComponent();
        }
        private async void Button_Click_234(object sender, RoutedEventArgs e)
        {
            await WKitemsync();
        }

        public async Task WKitemsync()
        {
            // OpenOrCreate keeps any existing file and writing starts at offset 0, so text from an
            // earlier run that reaches past what this run writes stays at the end of the file.
            fs = new System.IO.FileStream("Log/wklog.txt", System.IO.FileMode.OpenOrCreate);
            stmw = new System.IO.StreamWriter(fs);
            try
            {

                // The query picks items whose verify is empty or 'Update', whose v is not
                // 'diswoo', and which have no wooid and no parentid.
                var res = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("Select * from items where (verify='' or `verify` = 'Update') and `v`!='diswoo'  and wooid=''  and parentid=''  " );


                foreach (DataRow row in res.Rows)
                {
                    // Because each product add is awaited, the UI thread can run the stop button's
                    // click between rows; the check happens before each row, and the field is
                    // reset so a later run is not stopped at once.
                    if (wkworkTxt.Text == "stop")
                    {
                        wkworkTxt.Text = "";
                        break;
                    }
                    await WKProductAdd(row);
                }
            }
            catch (System.Exception x) { woolog("Main Error:" + x.Message, "Red"); }
            // The catch swallows errors, so the writer and file are closed after normal
            // completion, after a stop request and after a caught error alike.
            stmw.Close();
            fs.Close();
        }

        private async Task<String> loadimg(string q)
        {
            var imgsx = "";
            try
            {
                var client = new RestSharp.RestClient("http://img-api.example:5002/sincaimgSingle/");
                // The query text is used as the request path under the image service's base
                // address. On any status other than OK the method returns an empty string, and on
                // an exception it shows a message and also returns empty.
                var request = new RestSharp.RestRequest(q, RestSharp.Method.Get);
                var response = await client.ExecuteAsync(request);
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    imgsx = response.Content;
                }
            }
            catch (System.Exception x) { PelbeVan.cs.MessageBox1.ShowMD(x.Message); }
            return imgsx;
        }




        /// <summary>
        /// Writes the message to the run's log file, so it depends on stmw having been opened by
        /// WKitemsync.
        /// </summary>
        public void woolog(string uid = "", string color = "Blue")
        {
            try
            {
                stmw.WriteLine(uid);
                System.Windows.Controls.TextBlock textblock = new System.Windows.Controls.TextBlock();
                textblock.Text = uid;
                if (color == "Blue")
                {
                    textblock.Foreground = System.Windows.Media.Brushes.Blue;
                }
                if (color == "Red")
                {
                    textblock.Foreground = System.Windows.Media.Brushes.Red;
                }
                if (color == "Green")
                {
                    textblock.Foreground = System.Windows.Media.Brushes.Green;
                }

            }
            catch (System.Exception x) { Console.WriteLine(x.Message); }

        }




        public async Task WKProductAdd(DataRow row)
        {

            string i = row["UID"].ToString();
            wklog(i + " start Product", "Blue");


            // The array has five slots, but only the first is filled, with the image looked up by
            // product name; the other four stay null when serialized.
            var img = new string[5];
            img[0] = await loadimg(row["Name"].ToString());





            ZendeRix.cs.GalnorioProduct u = new ZendeRix.cs.GalnorioProduct();
            u.name = row["Name"].ToString();
            u.category_id = 0;
            u.tags = row["Category"].ToString();
            // Both description and sku carry the item UID, category_id is fixed at 0 and the
            // product is sent as published.
            u.description = row["UID"].ToString();
            u.unit_price = ZendeRix.cs.ZendeRixHelper.ToDouble(row["SellingPrice"].ToString());
            u.purchase_price = ZendeRix.cs.ZendeRixHelper.ToDouble(row["BuyingPrice"].ToString());
            u.unit = row["Quantityin"].ToString();
            u.published = 1;
            // These fields are strings that hold empty JSON arrays, not arrays themselves, so they
            // serialize as quoted text.
            u.colors = "[]";
            u.choice_options = "[]";
            u.imgurl = img;
            u.sku = row["UID"].ToString();

            string url = "https://galnorio.in/api/v2/products/";
            var client = new RestSharp.RestClient(url);
            var request = new RestSharp.RestRequest("pelbevan_products_add", RestSharp.Method.Get);


            var json = Newtonsoft.Json.JsonConvert.SerializeObject(u);
            // The whole product is sent as a single JSON string in the "data" parameter, alongside
            // the API credential parameters.
            request.AddParameter("data", json);
            request.AddParameter("api_key", "key2");
            request.AddParameter("api_secret", "secret2");

            request.RequestFormat = RestSharp.DataFormat.Json;
            // ExecutePostAsync sends the request as a POST even though it was built with
            // Method.Get.
            var response = await client.ExecutePostAsync(request);

            // The response body is logged as it arrives, and its status code is not checked, so
            // failed adds still show up as ordinary blue log lines.
            wklog(response.Content, "Blue");
        }

        private void Button_Click_235(object sender, RoutedEventArgs e)
        {
            wkworkTxt.Text = "stop";
        }


        /// <summary>
        /// Any color other than Blue, Red or Green leaves the text in the default foreground.
        /// </summary>
        public void wklog(string uid = "", string color = "Blue")
        {
            try
            {
                stmw.WriteLine(uid);
                System.Windows.Controls.TextBlock textblock = new System.Windows.Controls.TextBlock();
                textblock.Text = uid;
                if (color == "Blue")
                {
                    textblock.Foreground = System.Windows.Media.Brushes.Blue;
                }
                if (color == "Red")
                {
                    textblock.Foreground = System.Windows.Media.Brushes.Red;
                }
                if (color == "Green")
                {
                    textblock.Foreground = System.Windows.Media.Brushes.Green;
                }
                // The line is added to the status list only if the file write above succeeded. If
                // that write throws, for example before any run has opened the writer, the catch
                // prints the error to the console and nothing is added.
                wkststuslist.Items.Add(textblock);
            }
            catch (System.Exception x) { Console.WriteLine(x.Message); }
         
        }

    }
}
