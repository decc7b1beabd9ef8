/*
 * Lets the user pick two customers by name and merge the second into the first. The left box
 * (cosname) and the right box (cosname1) each run a prefix search on the customer table and fill a
 * dropdown list with the matches. Picking a match fills in that side's name, address and id
 * fields. button_Click checks that both sides have a picked id and that the ids differ. It then
 * passes both customers to the view model's MergeCommand and clears the form once the command
 * finishes.
 */
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Constants;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan
{
	/// <summary>
	/// Interaction logic for custemermarge.xaml
	/// </summary>
	public partial class CustemerMarge : Window
	{
    public System.Windows.Window _form1 = null;

    public CustemerMarge(System.Windows.Window owner)
		{
			this.InitializeComponent();
      this._form1 = owner;
      // button_Click casts DataContext back to CustemerMargeVM, so the cast there fails if this is
      // set to another type.
      this.DataContext = new CustemerMargeVM();
    }

    private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {

        // Any edit clears the picked id, so button_Click refuses to merge until a customer is
        // picked again from the list.
        this.id1.Text = "";
        if (!string.IsNullOrEmpty(this.cosname.Text))
        {
          // The list is shown again only inside the loop, so a search with no matching rows leaves
          // it hidden.
          this.coslist.Visibility = Visibility.Collapsed;

          // Matches names that start with the typed text: typing "Ra" finds "Ravi" and "Rani". The
          // third, literal column is never read below.
          DataTable dataTable = PelbeVanDb.MySQLSelectAda("SELECT `Name`,`id`, 'cus' FROM customer where `Name` like '" + PelbeVanDb.MEs(this.cosname.Text) + "%' ;", "");
          this.coslist.Items.Clear();
          foreach (DataRow row in dataTable.Rows)
          {

            ListBoxItem listBoxItem = new ListBoxItem();
            listBoxItem.Content = row["Name"];
            // The ToolTip holds the customer id. The selection handlers read it back and pass it
            // to Selcus.
            listBoxItem.ToolTip = row["id"];



            this.coslist.Items.Add(listBoxItem);

            this.coslist.Visibility = Visibility.Visible;

          }
        }
        else
          this.coslist.Visibility = Visibility.Collapsed;
      }
      catch
      {
      }
    }

    private void Cosname1_TextChanged(object sender, TextChangedEventArgs e)
    {
      try
      {

        // Same as TextBox_TextChanged but for the right side. Here the cells are stored as strings
        // instead of raw values.
        this.id1_Copy.Text = "";
        if (!string.IsNullOrEmpty(this.cosname1.Text))
        {
          this.coslist1.Visibility = Visibility.Collapsed;

          DataTable dataTable = PelbeVanDb.MySQLSelectAda("SELECT `Name`,`id`, 'cus' FROM customer where `Name` like '" + PelbeVanDb.MEs(this.cosname1.Text) + "%' ;", "");
          this.coslist1.Items.Clear();
          foreach (DataRow row in dataTable.Rows)
          {

            ListBoxItem listBoxItem = new ListBoxItem();
            listBoxItem.Content = row["Name"].ToString();
            listBoxItem.ToolTip = row["id"].ToString();



            this.coslist1.Items.Add(listBoxItem);

            this.coslist1.Visibility = Visibility.Visible;

          }
        }
        else
          this.coslist1.Visibility = Visibility.Collapsed;
      }
      catch
      {
      }
    }

    private void Coslist_KeyUp(object sender, KeyEventArgs e)
    {
      // Only the left list handles Enter here. Both lists handle mouse-up.
      if (e.Key != Key.Return || this.coslist.SelectedItem == null)
        return;
      ListBoxItem selectedItem = this.coslist.SelectedItem as ListBoxItem;
      this.cosname.Text = selectedItem.Content.ToString();
      this.Selcus(selectedItem.ToolTip.ToString());
      this.coslist.Visibility = Visibility.Collapsed;
      this.cosname.Focus();
    }

    private void Selcus(string id)
    {

      // COALESCE turns a missing name or address into an empty string rather than null.
      this.name1.Text = PelbeVanDb.MySQLString("SELECT COALESCE(`Name`,'') FROM  `customer` where `id`='" + PelbeVanDb.MEs(id) + "';");
      this.add1.Text = PelbeVanDb.MySQLString("SELECT COALESCE(`address`,'') FROM  `customer` where `id`='" + PelbeVanDb.MEs(id) + "';");





      // The id is set after the name and address. A non-empty id1 is what button_Click treats as a
      // valid selection.
      this.id1.Text = id;

    }

    private void Selcus1(string id)
    {



      this.name1_Copy.Text = PelbeVanDb.MySQLString("SELECT COALESCE(`Name`,'') FROM  `customer` where `id`='" + PelbeVanDb.MEs(id) + "';");
      this.add1_Copy.Text = PelbeVanDb.MySQLString("SELECT COALESCE(`address`,'') FROM  `customer` where `id`='" + PelbeVanDb.MEs(id) + "';");





      this.id1_Copy.Text = id;

    }

    private void coslist_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
    }

    private void coslist1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (this.coslist1.SelectedItem == null)
        return;
      ListBoxItem selectedItem = this.coslist1.SelectedItem as ListBoxItem;
      this.cosname1.Text = selectedItem.Content.ToString();
      this.Selcus1(selectedItem.ToolTip.ToString());
      this.coslist1.Visibility = Visibility.Collapsed;
      this.cosname1.Focus();
    }

    private void coslist_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
      if (this.coslist.SelectedItem == null)
        return;
      ListBoxItem selectedItem = this.coslist.SelectedItem as ListBoxItem;
      this.cosname.Text = selectedItem.Content.ToString();
      this.Selcus(selectedItem.ToolTip.ToString());
      this.coslist.Visibility = Visibility.Collapsed;
      this.cosname.Focus();
    }

    private async void button_Click(object sender, RoutedEventArgs e)
    {
      // Checks run in order: left side picked, then right side picked, then ids differ. Equal ids
      // fall through to the "Same Customer" message.
      if (this.cosname.Text == "" || this.id1.Text == "")
      {
        MessageBox1.ShowI("Add Customer Name", "", 2);
      }
      else if (this.cosname1.Text == "" || this.id1_Copy.Text == "")
      {
        MessageBox1.ShowI("Add Customer Name", "", 2);
      }
      else if (this.id1.Text != this.id1_Copy.Text)
      {
        // The merge runs in CustemerMargeVM: it moves the removed customer's rows to the kept one
        // and disables the removed customer, keeping its details.
        var vm = (CustemerMargeVM)this.DataContext;
        // Only the id and name go to the view model. The address fields are for display only.
        vm.ActualCustomer = new CustomerModel { id = this.id1.Text, Name = this.name1.Text };
        vm.DuplicateCustomer = new CustomerModel { id = this.id1_Copy.Text, Name = this.name1_Copy.Text };
        // The status text and the cleared fields are set only after the merge command has
        // finished.
        await vm.MergeCommand.ExecuteAsync(null);
        this.textBlock2.Text = "done";
        this.cosname.Text = this.cosname1.Text = "";
        this.id1.Text = this.id1_Copy.Text = "";
        this.name1.Text = this.name1_Copy.Text = "";
        this.add1.Text = this.add1_Copy.Text = "";

        
      }
      else
      {
       MessageBox1.ShowMD("Same Customer");
      }
    }

    private void Btn_CancelCrmMerge_Click(object sender, RoutedEventArgs e) => this.Close();
	}
}
