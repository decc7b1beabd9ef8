/*
 * Lists production records between two dates, narrowed by product name and optionally by agent.
 * Each row becomes a ProductionMain whose ingredient and by-product quantities are scaled by the
 * produced quantity. Grid_Loaded sets the date range and the agent list; after that, the search
 * button or any change to the name box reruns loadproduction, which refills the shared _prodList.
 * The print and Excel handlers read that same list, so they output whatever the last search
 * produced. Double-click and edit open the chosen record elsewhere.
 */
using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PProduction;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MySql.Data.MySqlClient;

namespace PelbeVan.ViewModel.INVENTORY
{
    /// <summary>
    /// Interaction logic for vmproductionreport.xaml
    /// </summary>
    public partial class vmProductionReport : UserControl
    {
        public vmProductionReport()
        {
            InitializeComponent();
        }

        private void productionsearch_Click(object sender, RoutedEventArgs e)
        {
            loadproduction();
        }
        private void loadproduction()
        {
            try
            {
                // BETWEEN includes both picked dates; the pickers are read through Value, which
                // throws if one is empty, and the catch below then shows that message.
                string dateFilter = "(Date between '" + datefrm.SelectedDate.Value.ToString("yyyy-MM-dd") + "' and '" + dateto.SelectedDate.Value.ToString("yyyy-MM-dd") + "')";
                string nameFilter = " and ItemNamePre like '%" + MySqlHelper.EscapeString(search.Text) + "%' ";
                string agentFilter = "";
                // Any agent entry other than All adds a match on the agentid key read out of the
                // moredetails JSON.
                if(selectagent.Text != "All")
                {
                    agentFilter = $" and p.moredetails->>'$.agentid' = '{MySqlHelper.EscapeString(selectagent.SelectedValue.ToString())}' ";
                }
                // The left join keeps productions whose agentid matches no staff row, with agent
                // NULL. totalBp is NULL when moredetails is not valid JSON, and ->> returns JSON
                // values unquoted.
                DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT p.*,date_format(p.date, '%d-%m-%Y') as 'Date',(case when json_valid(p.moredetails) then p.moredetails->>'$.totalBp' else null end) as 'totalBp', s.fname_staff as 'agent', p.moredetails->>'$.Description' as 'Description' from preproduction p left join staff_register s on p.moredetails->>'$.agentid' = s.idstaff_register where " + dateFilter + nameFilter+agentFilter +" ");

                // The list is emptied before the null and empty checks, so a search with no
                // matches leaves no stale rows behind.
                _prodList.prodList.Clear();

                if(dt == null)return;
                if(dt.Rows.Count == 0) return;
                
                foreach (DataRow item in dt.Rows)
                {
                    // A new _productMain is filled for each row and added as a shallow copy, so
                    // each copy keeps its own ProductMore.
                    _productMain = new ProductionMain();
                    _productMain.date = DateTime.Parse(item["date"].ToString());
                    _productMain.idx = item["id"].ToString();
                    _productMain.PrdId = item["ItemIDPre"].ToString();
                    _productMain.prodname = item["ItemNamePre"].ToString();
                    _productMain.ProductMore.production = Newtonsoft.Json.JsonConvert.DeserializeObject<productionMore>(item["moredetails"].ToString());
                    // The deserialized PrdQty is overwritten with the table's QuantityPre column,
                    // which the scaling below relies on.
                    _productMain.ProductMore.production.PrdQty = ZendeRixHelper.ToDouble(item["QuantityPre"].ToString());
                    // All stops at the first false, so each lambda returns true in order to visit
                    // every element; with PrdQty 5 and an ingredient qty of 0.2, CalcQty becomes
                    // 1.
                    _productMain.ProductMore.production.prePrd.All(x => { x.CalcQty = _productMain.ProductMore.production.PrdQty * x.qty; x.PrdQty = _productMain.ProductMore.production.PrdQty; return true; });
                    _productMain.ProductMore.production.ByPrd.All(x => { x.CalcQty = _productMain.ProductMore.production.PrdQty * x.qty; x.PrdQty = _productMain.ProductMore.production.PrdQty; return true; });
                    _prodList.prodList.Add(_productMain.ShallowCopy());
                }

                listboxInvItems.ItemsSource = _prodList.prodList;


            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message);
            }
        }

        /// <summary>
        /// _productMain holds the last row built by loadproduction; _prodList is the collection
        /// that the list box, print and Excel all read.
        /// </summary>
        ProductionMain _productMain = new ProductionMain();
        ProductionMainList _prodList = new ProductionMainList();

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            // The range starts on the 1st of the current month and ends today; loadagent runs here
            // so the agent box holds All before any search.
            datefrm.SelectedDate = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
            dateto.SelectedDate = DateTime.Today;
            loadagent();
        }

        private void loadagent()
        {
             DataTable dt = PelbeVanDb.MySQLSelectAda("SELECT * FROM staff_register where moredetails->>'$.Agent' != '' ");
            
                if (dt != null)
                {
                    // The box is rebuilt only when the query returns a table; each agent entry
                    // shows first and last name and keeps the staff id in its Tag.
                    selectagent.Items.Clear();
                selectagent.Items.Add("All");
                    foreach (DataRow dr in dt.Rows)
                    {
                        ComboBoxItem Taga = new ComboBoxItem();
                    Taga.Content = dr["fname_staff"].ToString() + " " + dr["lname_staff"].ToString();
                    Taga.Tag = dr["idstaff_register"].ToString();
                    selectagent.Items.Add(Taga);
                    }
                    selectagent.SelectedIndex = 0;
                }
        }

        private void search_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke reruns the full database query.
            loadproduction();
        }

        private void listboxInvItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (listboxInvItems.SelectedItem != null)
                {
                    // ShowDialog blocks until the check window closes; the record's id is passed
                    // in as a string.
                    new Inventoryx.PreProductionchk((((ProductionMain)listboxInvItems.SelectedItem).idx).ToString()).ShowDialog();
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowI(ex.Message, "Error");
            }
        }

        private void btnProDelete_Click(object sender, RoutedEventArgs e)
        {

        }

        private void btnProEdit_Click(object sender, RoutedEventArgs e)
        {
            if(_productMain == null) return;

            try
            {
                Button btn = sender as Button;
                // The button's DataContext is the ProductionMain of the list row it sits in; a
                // button without one ends the handler.
                var production = btn.DataContext as ProductionMain;
                if (production == null) return;
                
                // Opens the production editor page on the production bound to the clicked button.
                ZendeRix.cs.PelbeVanMainHelper2.GetService().Navigate(MenuUri.Production, production);
                    
                
            }
            catch (Exception ex)
            {
                MessageBox1.Debug(ex.Message);
            }
        }

        private void printProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The title shows the picker dates at click time in quoted yyyy-MM-dd form, while
                // the rows come from the last search.
                string title = "Production Report From " + $"'{datefrm.SelectedDate.Value.ToString("yyyy-MM-dd")}'" + " to " + $"'{dateto.SelectedDate.Value.ToString("yyyy-MM-dd")}'";

                ObservableCollection<ProductionPrintModel> model = new ObservableCollection<ProductionPrintModel>();
                if (_prodList.prodList != null)
                {
                    foreach (var item in _prodList.prodList)
                    {
                        // The printout has one row per production with only the product columns;
                        // the ingredient fields stay unset.
                        ProductionPrintModel model1 = new ProductionPrintModel
                        {
                            Date = item.date.ToString("yyyy-MM-dd"),
                            Id = item.idx,
                            Product_Id = item.PrdId,
                            Product_Name = item.prodname,
                            Product_Qty = item.ProductMore.production.PrdQty,
                            Qtyin = item.ProductMore.production.qtyin,
                            Total_BuyingPrice = item.ProductMore.production.totalBp,
                        };

                        model.Add(model1.ShallowCopy());
                    }
                    PelbeVan.cs.PelbeVanHelper1.Gridtoprinttable("Production Report", title, PelbeVanHelper.ToDataTablex1(model));
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }

        private void excelProduct_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                List<ExcelModel> ExcelSheet1 = new List<ExcelModel>();
                string title = "Production Report From " + $"'{datefrm.SelectedDate.Value.ToString("yyyy-MM-dd")}'" + " to " + $"'{dateto.SelectedDate.Value.ToString("yyyy-MM-dd")}'";

                ObservableCollection<ProductionPrintModel> model = new ObservableCollection<ProductionPrintModel>();
                if (_prodList.prodList != null)
                {
                    foreach (var item in _prodList.prodList)
                    {
                        ProductionPrintModel model1 = new ProductionPrintModel();
                        model1.Date = item.date.ToString("yyyy-MM-dd");
                        model1.Id = item.idx;
                        model1.Product_Id = item.PrdId;
                        model1.Product_Name = item.prodname;
                        model1.Product_Qty = item.ProductMore.production.PrdQty;
                        model1.Qtyin = item.ProductMore.production.qtyin;
                        model1.Total_BuyingPrice = item.ProductMore.production.totalBp;

                       // Whether a production has one ingredient or several, each ingredient
                       // yields a row that repeats the product columns, so 3 ingredients give 3
                       // rows and a production with none gives no row.
                       if(item.ProductMore.production.prePrd.Count > 1)
                       {
                            foreach (var ingredient in item.ProductMore.production.prePrd)
                            {
                                // model1 is one object whose ingredient fields are overwritten on
                                // each pass.
                                model1.Ingre_ItemBuying = ingredient.bp;
                                model1.Ingre_ItemName = ingredient.name;
                                model1.Ingre_ItemQty = ingredient.qty;
                                model.Add(model1.ShallowCopy());
                            }
                       }
                       else
                       {
                            foreach (var ingredient in item.ProductMore.production.prePrd)
                            {
                                model1.Ingre_ItemBuying = ingredient.bp;
                                model1.Ingre_ItemName = ingredient.name;
                                model1.Ingre_ItemQty = ingredient.qty;
                                model.Add(model1.ShallowCopy());
                            }
                        }


                    }
                    // The whole report goes into a single sheet headed Production Report, with the
                    // date-range title passed alongside.
                    ExcelSheet1.Add(new ExcelModel { Head = "Production Report", table = PelbeVanHelper.ToDataTablex1(model) });
                    PelbeVanExcelHelper.ToExcelNew(ExcelSheet1, title);
                }
            }
            catch(Exception ex)
            {
                MessageBox1.ShowE(ex.Message);
            }
        }
    }
}
