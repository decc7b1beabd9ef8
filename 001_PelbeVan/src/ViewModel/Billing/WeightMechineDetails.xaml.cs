/*
 * Exports items of category W for weighing scales in four ways: as a numbered table sent to a
 * spreadsheet helper, or as text files in three line layouts. Each query orders items by uid, so a
 * running row counter follows that order. Every file export overwrites its target relative to the
 * current working directory. RLSPLU and XMPLU both write PLU.txt, so each replaces the other's
 * output.
 */
using System;
using System.IO;
using System.Data;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;

namespace PelbeVan.ViewModel.Billing
{
    /// <summary>
    /// Interaction logic for WeightMechineDetails.xaml
    /// </summary>
    public partial class WeightMechineDetails : UserControl
    {
        public WeightMechineDetails()
        {
            InitializeComponent();
        }
        void GetPluDetails()
        {
            // The @a user variable, reset to 0 by the joined subquery, numbers rows 1, 2, 3 as
            // PluNo, and PluCode is the uid with eight zeros in front, so uid 42 becomes
            // 0000000042.
            exportw.DataContext = PelbeVanDb.MySQLSelectAda("select @a:=@a+1 'PluNo',`Name` as 'PluName',`SellingPrice` as 'UnitPrice',CONCAT( '00000000', uid) as 'PluCode' from `items`,(SELECT @a:= 0) AS a where `Category`='W' order by `uid`", "");
        }
        void RLSPLU()
        {
            DataTable dt = PelbeVanDb.MySQLSelectAda("select uid,code,Name,SellingPrice,COALESCE(DATEDIFF(`expdate`,CURDATE()),0) as 'days' from `items` where `Category`= 'W' order by `uid`;", "");
            using (StreamWriter sw = new StreamWriter("PLU.txt", false))
            {
                int count = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    count++;
                    // Each line holds the zero-prefixed uid, the price, 0, the name and the
                    // 1-based row number; for example, uid 7 named Rice at 12.5 in the first row
                    // gives 000000007,12.5,0,Rice,1.
                    sw.WriteLine("00000000" + dr["uid"]?.ToString() + "," + dr["SellingPrice"]?.ToString() + ",0," + dr["Name"]?.ToString() + "," + count.ToString());
                }
            }
        }
        void RLSPLUMANUAL()
        {
            // FOR 1000
            DataTable dt = PelbeVanDb.MySQLSelectAda("select uid,code,Name,Round(SellingPrice+(SellingPrice*Vat/100),2) as 'SellingPrice',COALESCE(DATEDIFF(`expdate`,CURDATE()),0) as 'Days' from `items` where `Category`= 'W' order by `uid`;", "");
            // The RLS1000 folder must already exist, otherwise StreamWriter throws and the click
            // handler shows the exception message.
            using (StreamWriter sw = new StreamWriter("RLS1000\\PLU1.txp", false))
            {
                int count = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    count++;
                    string price1 = dr["SellingPrice"].ToString()!;
                    // Formatting with the invariant culture and then removing the dot gives the
                    // price in hundredths: 10.5 becomes 10.50, then 1050.
                    price1 = Convert.ToDouble(price1).ToString("0.00", CultureInfo.InvariantCulture);
                    price1 = price1.Replace(".", "");

                    // Items already past their expiry date get 0 days instead of a negative count,
                    // and a missing expiry date also yields 0 through COALESCE.
                    double day = Convert.ToDouble(dr["days"].ToString());
                    if (day < 0)
                    {
                        day = 0;
                    }

                    // Tab-separated line carrying the name, row number, uid, price in hundredths
                    // and days, with the remaining fields fixed.
                    sw.WriteLine("0\t" + dr["Name"]?.ToString() + "\t" + count.ToString() + "\t" + dr["uid"]?.ToString()
                        + "\t7\t" + price1 + "\t4\t0\t 0.000\t" + day.ToString() + "\t0\t 0.000\t5\t0\t0\t0\t0\t0\t0");
                }
            }
        }
        void XMPLU()
        {
            // This layout starts each line with the item's own plu column instead of a generated
            // row number.
            DataTable dt = PelbeVanDb.MySQLSelectAda("select plu,uid,code,Name,SellingPrice,COALESCE(DATEDIFF(`expdate`,CURDATE()),0) as 'days' from `items` where `Category`= 'W' order by `uid`;", "");
            using (StreamWriter sw = new StreamWriter("PLU.txt", false))
            {
                int count = 0;
                foreach (DataRow dr in dt.Rows)
                {
                    count++;
                    sw.WriteLine(dr["plu"]?.ToString() + "," + dr["SellingPrice"]?.ToString() + "," + dr["Name"]?.ToString() + ","
                        + dr["uid"]?.ToString() + ",29");
                }
            }
        }
        /// <summary>
        /// Reloads the grid just before exporting, so the spreadsheet reflects the current items.
        /// </summary>
        private void Button_Click_64(object sender, RoutedEventArgs e)
        {
            try
            {
                GetPluDetails();
                PelbeVanExcelHelper.toExcel("Weight Machine Details", exportw);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
        }

        private void Button_Click_129(object sender, RoutedEventArgs e)
        {
            try
            {
                RLSPLU();
                MessageBox1.ShowMD("Exported", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
        }

        private void Button_Click_155(object sender, RoutedEventArgs e)
        {
            try
            {
                // FOR 1000
                RLSPLUMANUAL();
                MessageBox1.ShowMD("Exported", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
        }
  
        private void Button_Click_174(object sender, RoutedEventArgs e)
        {
            try
            {

                XMPLU();
                MessageBox1.ShowMD("Exported", "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.None, false);
            }
            catch (Exception ex)
            {
                // A failure here uses the ShowE error box, whereas the other handlers show the
                // message through ShowMD.
                MessageBox1.ShowE(ex.Message, "", 2);
            }
        }
    }
}
