/*
 * Adds a new supplier or edits an existing one, using WPF form fields and the `supplier` table.
 * The window starts in add mode; calling loadsup with an id fills the form from the database and
 * stores the id in ids, which switches the Save path to update. On save, the fields are checked in
 * a fixed order and the opening amount is given a sign from the Dr/Cr choice. The row is then
 * written with the JSON of supplier.moredetails, the supplier list is reloaded,
 * InvetoryModel._supplierModel is replaced with a model built from the form, and the window
 * closes. The supplier object is the DataContext, and its Tag list is edited by the chip handlers.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using static ZendeRix.Models.SupplierModel;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan
{
	/// <summary>
	/// Interaction logic for supplir.xaml
	/// </summary>
	public partial class supplir : Window
	{
		/// <summary>
		/// Holds the bound extra details; its moredetails is filled by loadsup, edited through the
		/// tag chips and serialized into the row on save.
		/// </summary>
		ZendeRix.Models.SupplierModel.supplierMain supplier = new supplierMain();
		public supplir()
		{
		  
			InitializeComponent();
			DataContext=supplier;
		}

		/// <summary>
		/// Each check stops at the first failure, so only one message shows per click and nothing
		/// is written.
		/// </summary>
		private void Button_Click_1(object sender, RoutedEventArgs e)
		{

			 
			if (mob.Text == "")
			{
				MessageBox1.ShowI("Add mobile number", "", 2);
				return;
			}
			if (adderss.Text == "")
			{
				MessageBox1.ShowI("Add shop address", "", 2);
				return;
			}
			if (shop.Text == "")
			{
				MessageBox1.ShowI("Add shop name", "", 2);
				return;
			}
			if (name.Text.Length < 3)
			{
				MessageBox1.ShowI("Invalid Name", "", 2);
				return;
			}
			if (!Dp_SuppOpDt.SelectedDate.HasValue)
			{

				MessageBox1.ShowI("Invalid Date", "", 2);
				Dp_SuppOpDt.Focus();
				return;
			}
			// When Checkdateformat fails, this method shows no message of its own before
			// returning.
			if (!PelbeVan.cs.PelbevanValidate.Checkdateformat(Dp_SuppOpDt.Text))
				return;
			
			// Email is optional, so it is validated only when something was typed.
			if (email.Text.Length > 0 )
			{
				if(!PelbeVan.cs.PelbevanValidate.EmailValidation(email.Text))
				{
					MessageBox1.ShowI("Invalid Email", "", 2);
					return;
				}
			}
			// The opening amount is stored signed, with credit as a negative number: 500 with Cr
			// becomes -500, and 500 with Dr or no selection stays 500. Only positive amounts are
			// flipped, so an amount typed as -500 stays -500 even with Cr.
			double total  = ZendeRixHelper.ToDouble(Sup_Opamt.Text);
			if (cmbDrCr.SelectedItem != null)
			{
				if(total > 0 && cmbDrCr.SelectedValue.ToString().ToLower()== "cr")
				{
					total = total * -1;
				}
			}
			var olis = PelbeVanDb.MEs(Newtonsoft.Json.JsonConvert.SerializeObject(supplier.moredetails));
			// An empty ids means add mode; loadsup fills ids so that an existing supplier takes
			// the update path below.
			if (ids.Text == "")
			{
                // Increments the AccNo counter and reads it back in one call; that value becomes
                // the new SupplierId.
                string a2 = PelbeVanDb.MySQLString("update invoiceno set AccNo=AccNo+1; select AccNo from invoiceno;");
               // If the insert reports failure the method returns, so the list is not reloaded and
               // the window stays open for another try.
               if (PelbeVanDb.MySQLWork("INSERT INTO `supplier` (`Supplier`, `SupplierId`, `ShopName`, `ShopAddress`, `SupplierMob`, `SupplierEmail`,`detail`,`GST`,`Opening`,`OpeningDate`,`moredetails`) VALUES ('"
                    + PelbeVanDb.MEs(name.Text) + "', '" + a2 + "', '"
                    + PelbeVanDb.MEs(shop.Text) + "', '" + PelbeVanDb.MEs(adderss.Text) + "', '" + PelbeVanDb.MEs(mob.Text) + "',  '" + PelbeVanDb.MEs(email.Text) + "','" + PelbeVanDb.MEs(email_Copy.Text) + "','" + PelbeVanDb.MEs(gstno.Text) + "','" + total.ToString() + "','" + Dp_SuppOpDt.SelectedDate.Value.ToString("yyyy-MM-dd") + "','" + olis + "');", "Added Successfully", "")) { ZendeRix.Models.SupplierModel._SupplierList.LastUpdated(); }
               else
                    return;
				ZendeRix.Models.SupplierModel._SupplierList.LoadSupplier();
                var amt = ZendeRixHelper.ToDouble(ZendeRix.Models.Msql.getAccBal(a2));
                // The previous shared supplier model is disposed and replaced by one built from
                // the form values rather than re-read from the table.
                ZendeRix.Models.InvetoryModel._supplierModel.Dispose();
				ZendeRix.Models.SupplierModel.Supplier_model v2 =new ZendeRix.Models.SupplierModel.Supplier_model();
				v2.Detail = email_Copy.Text;
				v2.GST = gstno.Text;
				v2.Opening = total;
				// Formatting and re-parsing keeps only the date, giving midnight of the chosen
				// day.
				v2.OpeningDate= DateTime.Parse(Dp_SuppOpDt.SelectedDate.Value.ToString("yyyy-MM-dd"));
				v2.ShopAddress=adderss.Text;
				v2.ShopName=shop.Text;
				v2.Supplier=name.Text;
				v2.SupplierEmail=email.Text;
				v2.SupplierId=a2;
				v2.SupplierMob=mob.Text;
				v2.moredetails = supplier.moredetails;
				ZendeRix.Models.InvetoryModel._supplierModel = v2;

			   
				Close();
				
				return;
			}
            // Update path, keyed by the id that loadsup stored. The call's result is not checked,
            // so the reload, model replacement and close below run either way.
            PelbeVanDb.MySQLWork("Update `supplier` set `Supplier`='" + PelbeVanDb.MEs(name.Text) + "',  `ShopName`='" + PelbeVanDb.MEs(shop.Text) + "', `ShopAddress`='" + PelbeVanDb.MEs(adderss.Text)
				+ "',`detail`='" + PelbeVanDb.MEs(email_Copy.Text)
			    + "', `SupplierMob`='" + PelbeVanDb.MEs(mob.Text) + "', `SupplierEmail`='" + PelbeVanDb.MEs(email.Text) + "', `GST`='" + PelbeVanDb.MEs(gstno.Text) + "',`Opening`='" + total.ToString() + "',`OpeningDate`='" + Dp_SuppOpDt.SelectedDate.Value.ToString("yyyy-MM-dd") + "', `moredetails` = '" + olis + "'  where  `SupplierId`='" + PelbeVanDb.MEs(ids.Text) + "';", "Updated", "");
			ZendeRix.Models.SupplierModel._SupplierList.LoadSupplier();
				ZendeRix.Models.InvetoryModel._supplierModel.Dispose();
			ZendeRix.Models.SupplierModel.Supplier_model v1=new ZendeRix.Models.SupplierModel.Supplier_model();
			v1.Detail = email_Copy.Text;
				v1.GST = gstno.Text;
				v1.Opening = total;
				v1.OpeningDate = DateTime.Parse(Dp_SuppOpDt.SelectedDate.Value.ToString("yyyy-MM-dd"));
				v1.ShopAddress = adderss.Text;
				v1.ShopName = shop.Text;
				v1.Supplier = name.Text;
				v1.SupplierEmail = email.Text;
				v1.SupplierId=ids.Text;
				v1.SupplierMob=mob.Text;
			v1.moredetails = supplier.moredetails;
			ZendeRix.Models.InvetoryModel._supplierModel = v1;
			
			Close();


		}
		  

		/// <summary>
		/// Call after construction to edit an existing supplier; each column is read by its own
		/// query for the same SupplierId, and the Save button gets the UpdateButton style.
		/// </summary>
		public void loadsup(string id)
		{
			btn.Style = FindResource("UpdateButton") as Style;
			var safeId = PelbeVanDb.MEs(id);
			
			name.Text = PelbeVanDb.MySQLString("SELECT Supplier FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			shop.Text = PelbeVanDb.MySQLString("SELECT ShopName FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			adderss.Text = PelbeVanDb.MySQLString("SELECT ShopAddress FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			mob.Text = PelbeVanDb.MySQLString("SELECT SupplierMob FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			email.Text = PelbeVanDb.MySQLString("SELECT SupplierEmail FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			email_Copy.Text = PelbeVanDb.MySQLString("SELECT detail FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			gstno.Text = PelbeVanDb.MySQLString("SELECT GST FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			// The date comes back as text and is left to the DatePicker to parse.
			Dp_SuppOpDt.Text = PelbeVanDb.MySQLString("SELECT OpeningDate FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			Sup_Opamt.Text = PelbeVanDb.MySQLString("SELECT Opening FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			var moredetails=PelbeVanDb.MySQLString("SELECT `moredetails` FROM  `supplier` where `SupplierId`='" + safeId + "' ");
			// The stored details replace the defaults only when they are valid JSON; otherwise the
			// existing moredetails object is kept.
			if (ZendeRixHelper.IsValidJson(moredetails))
			{
				supplier.moredetails = Newtonsoft.Json.JsonConvert.DeserializeObject<supplier_moredetails>(moredetails);
			}
			// Reverses the sign handling from save: -500 shows Cr with 500, while 0 or any
			// positive amount shows Dr unchanged.
			var  number = ZendeRixHelper.ToDouble(Sup_Opamt.Text);
			if(number >= 0)
			{
				
				cmbDrCr.SelectedValue = "Dr" ;
			}
			else
			{
				cmbDrCr.SelectedValue = "Cr";
				number = number * -1;
				Sup_Opamt.Text = number.ToString();

			}
			 
			// Setting ids makes Save update this row and stops Window_Loaded from resetting the
			// date, provided this runs before the window loads.
			ids.Text = id;
			DataContext=supplier;
		}

		private void Window_Closing_1(object sender, CancelEventArgs e)
		{

		}

		private void name_KeyDown(object sender, KeyEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);
		}

		private void shop_KeyDown(object sender, KeyEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);
		}

		private void adderss_KeyDown(object sender, KeyEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);
		}

		private void mob_KeyDown(object sender, KeyEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);
		}

		private void email_KeyDown(object sender, KeyEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);
		}

		private void email_Copy_KeyDown(object sender, KeyEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			name.Focus();
			// Only a new supplier gets today as its default opening date.
			if (ids.Text == "")
			{
				Dp_SuppOpDt.SelectedDate = DateTime.Now;
			}
		}

		private void btn_Copy_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		private void gstno_KeyUp(object sender, KeyEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);
		}

		/// <summary>
		/// Allows at most 15 characters; below that, a true result from IsTextPhoneNumber blocks
		/// the typed text.
		/// </summary>
		private void PhoneNumbervalidate(object sender, TextCompositionEventArgs e)
		{
			if ((sender as TextBox).Text.Length < 15)
				e.Handled = PelbeVan.cs.PelbevanValidate.IsTextPhoneNumber(e.Text);
			else
				e.Handled = true;
		}

		private void emailvalidator(object sender, TextCompositionEventArgs e)
		{
			e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(100, sender);
		}

		private void NumericOnly(object sender, TextCompositionEventArgs e)
		{
			if ((sender as TextBox).Text.Length < 15)
				e.Handled = PelbeVan.cs.PelbevanValidate.IsTextNumber(e.Text);
			else
				e.Handled = true;
		}

		private void name_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(50, sender);
		}

		private void shop_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(50, sender);
		}

		private void adderss_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(450, sender);
 
		}

		private void email_Copy_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(450, sender);
 
		}

		private void gstno_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(45, sender);
 
		}

		private void Sup_Opamt_TextChanged(object sender, TextChangedEventArgs e)
		{

		}

		private void email_TextChanged(object sender, TextChangedEventArgs e)
		{

		}

		private void Sup_Opamt_KeyDown(object sender, KeyEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);

		}

		private void Dp_SuppOpDt_KeyDown(object sender, KeyEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.MoveToNext(sender, e);
 
		}
		private void Nopaste(object sender, ExecutedRoutedEventArgs e)
		{
			PelbeVan.cs.PelbevanValidate.Nopastehere(e);
		}

		private void Dp_SuppOpDt_PreviewKeyDown(object sender, KeyEventArgs e)
		{
		 
		}

		/// <summary>
		/// Typing is blocked once the text reaches 10 characters; IsTextDate is given the current
		/// text rather than the new input.
		/// </summary>
		private void Dp_SuppOpDt_PreviewTextInput(object sender, TextCompositionEventArgs e)
		{
			 DatePicker v1 = sender as DatePicker;
			if (v1.Text.Length < 10)
				e.Handled = PelbeVan.cs.PelbevanValidate.IsTextDate(v1.Text);
			else
				e.Handled = true;
 
		}

		/// <summary>
		/// Adds a non-blank tag and clears the box; blank or whitespace-only input refocuses the
		/// box and shows a message instead.
		/// </summary>
		private void taxperadd_Click(object sender, RoutedEventArgs e)
		{
			if (!string.IsNullOrWhiteSpace(Taxper.Text))
			{

				supplier.moredetails.Tag.Add(Taxper.Text);
				Taxper.Text = "";
			}
			else
			{
				Taxper.Focus();
				MessageBox1.ShowN("Tag should not be empty", "", 2);
			}
		}

		private void chipTag_DeleteClick(object sender, RoutedEventArgs e)
		{
			// Removes the tag whose text matches the clicked chip's content.
			supplier.moredetails.Tag.Remove((sender as MaterialDesignThemes.Wpf.Chip).Content.ToString());
		}

		private void gstno_TextChanged(object sender, TextChangedEventArgs e)
		{
			 var txt = sender as TextBox;
			if (txt != null)
			{
				// The caret position is saved and restored because replacing Text would otherwise
				// move the caret while the user is typing.
				int caret = txt.CaretIndex;
				txt.Text = txt.Text.ToUpper();
				txt.CaretIndex = caret;
			}
		}
	}
}
