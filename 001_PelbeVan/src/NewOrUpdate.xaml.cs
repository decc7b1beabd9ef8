/*
 * Asks how to apply a price or size change to an item, showing the old and new MRP, selling price
 * and size beside the current stock. Each of the three buttons writes a choice word into uid and
 * closes the window, and callers read it through FooretunUid.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan
{
    /// <summary>
    /// Interaction logic for NewOrUpdate.xaml
    /// </summary>
    public partial class NewOrUpdate : Window
    {
        public NewOrUpdate(String Chenges,double ItemMRP, double oldmrp, double ItemSp, double oldsp, String size, String oldsize, string itemname, double Stock)
        {
            InitializeComponent();
            chenges.Text=Chenges;
            mrpNew.Text = ItemMRP.ToString();
            mrpOld.Text = oldmrp.ToString();

            priceNew.Text = ItemSp.ToString();
            priceOld.Text = oldsp.ToString();


            SizeOld.Text = oldsize;
            SizeNew.Text = size;
            CurrentStock.Text = Stock.ToString();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            uid.Text = "Update";
            this.Close();
        }
        public string FooretunUid
        {
            get
            {
                return uid.Text;
            }
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            uid.Text = "New";
            this.Close();
        }

        /// <summary>
        /// Runs on every close, including closes from the buttons, so it writes Cancel only when no
        /// button has set a word, such as when the title-bar close is used.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (uid.Text == "")
            {
                uid.Text  = "Cancel";
            }
        }

        private void Button_Click_2(object sender, RoutedEventArgs e)
        {
            uid.Text = "Skip";
            this.Close();
        }
    }
}
