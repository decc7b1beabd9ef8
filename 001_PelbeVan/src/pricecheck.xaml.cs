/*
 * Looks up an item as a code is typed or scanned into uid and shows its details. Every text change
 * first blanks the display fields. It then queries for items whose uid or code equals the text
 * exactly, so a partial code shows nothing. Prices are shown with a rupee sign and two decimals.
 * Separately, the window closes only on the tenth press of its button, and choosing from the combo
 * box enables a start button that hides both controls when clicked.
 */
using System;
using System.Windows;
using System.Timers;
using System.Windows.Input;

using MySql.Data.MySqlClient;
using System.Windows.Controls;
using System.Data;
using ZendeRix.cs;

namespace PelbeVan
{
	/// <summary>
	/// Interaction logic for pricecheck.xaml
	/// </summary>
	public partial class PriceCheck : Window
	{
    /// <summary>
    /// Counts Button_Click presses. The window closes when this reaches exactly 10.
    /// </summary>
    int i = 0;
    public PriceCheck()
		{
			this.InitializeComponent();
      InitializeComboBox();
      uid.Focus();
    }
    public void loaddall(string s)
    {
      newall();

      if (!string.IsNullOrEmpty(s))
      {
       
        // If several rows match, each one overwrites the fields, so the last row's values stay on
        // screen.
        DataTable dt = PelbeVanDb.MySQLSelectAda("select * from `items` where  uid='" + s + "' or code='" + s + "' ;", "");

        foreach (DataRow d in dt.Rows)
        {
          this.itemname.Text = d["name"].ToString();
          this.bcode.Text = d["code"].ToString();
          // A SellingPrice of 5 is shown as "₹5.00".
          this.price.Text = "₹" + string.Format("{0:0.00}", Convert.ToDouble(d["SellingPrice"].ToString()));
          this.mrp.Text = "₹" + string.Format("{0:0.00}", Convert.ToDouble(d["mrp"].ToString()));
          this.cat.Text = d["Category"].ToString();
          this.cat1.Text = d["main"].ToString();
          this.cat1_Copy.Text = d["Brand"].ToString();
        }
      }
    }
    /// <summary>
    /// Selects all the text on focus, so the next thing typed or scanned replaces the old code.
    /// </summary>
    private void txt_GotFocus(object sender, RoutedEventArgs e)
    {
      (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
      (sender as TextBox).SelectAll();
    }
    public void newall()
    {
      this.itemname.Text = "";
      this.bcode.Text = "";
      this.cat.Text = "";
      this.cat1.Text = "";
      this.cat1_Copy.Text = "";
      this.price.Text = "";
      this.mrp.Text = "";
    }

    private void uid_KeyUp(object sender, KeyEventArgs e)
    {
      if (e.Key != Key.Return)
        return;
      // After Enter the whole code is selected again, so the next scan starts fresh.
      this.uid.CaretIndex = this.uid.Text.Length;
      this.uid.SelectAll();
    }

    private void uid_TextChanged(object sender, TextChangedEventArgs e)
    {
      this.loaddall(PelbeVanDb.MEs(this.uid.Text));
    }

    private void Button_Click(object sender, RoutedEventArgs e)
    {
      ++this.i;
      if (this.i != 10)
        return;
      this.Close();
    }


    /// <summary>
    /// The body is empty, so the constructor's call does nothing here.
    /// </summary>
    private void InitializeComboBox()
    {
      
    }

    private void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      // Check if an item is selected; if so, enable the button.
      startButton.IsEnabled = e.AddedItems.Count > 0;
    }

    private void OnStartButtonClick(object sender, RoutedEventArgs e)
    {
      startButton.Visibility = Visibility.Hidden;
      comboBox.Visibility = Visibility.Hidden;
    }
  }
}
