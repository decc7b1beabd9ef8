/*
 * Code-behind for the add and edit supplier form. The constructor stores only the given id in a
 * working Supplier_model. On load, a non-empty id swaps that model for a shallow copy of the
 * matching supplier in SupplierModel._SupplierList, resolves its country selection and binds it.
 * Input handlers cap field lengths and filter phone text. Save runs SaveSupplier, and on success
 * it stores a copy in InvetoryModel._supplierModel and closes the hosting window.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;
using ZendeRix.Models;

namespace PelbeVan.ViewModel.SRM
{
    /// <summary>
    /// Interaction logic for vmNewSupplier.xaml
    /// </summary>
    public partial class vmNewSupplier
    {
        /// <summary>
        /// LoadSupplierDetails replaces this object, so handlers read the field each time they run
        /// instead of keeping a reference to it.
        /// </summary>
        SupplierModel.Supplier_model NewSupplier = new SupplierModel.Supplier_model();
        public vmNewSupplier(string SupplierId)
        {
            InitializeComponent();
            NewSupplier.SupplierId = SupplierId;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            name.Focus();
            if (!string.IsNullOrEmpty(NewSupplier.SupplierId))
            {
                LoadSupplierDetails();
            }
            // DataContext is set after loading so the binding sees the replaced model and not the
            // one built in the constructor.
            DataContext = NewSupplier;
        }

        public void LoadSupplierDetails()
        {
            var SupplierId = NewSupplier.SupplierId;


            if (string.IsNullOrEmpty(SupplierId))
            {
                return;
            }

            // With no supplier matching the id, a fresh model is used, and the id isn't carried
            // over into it.
            NewSupplier = SupplierModel._SupplierList.Supplier.Any(supplier => supplier.SupplierId == SupplierId) ? SupplierModel._SupplierList.Supplier.Where(supplier => supplier.SupplierId == SupplierId).First().ShallowCopy() : new SupplierModel.Supplier_model();


            // The stored ISO2 code is matched first and the country name second. If neither
            // matches, a CountrySingle built from the stored values is added to CountryList and
            // selected, so the picker can still show it. A record with ISO2 but an empty Country
            // skips all of this.
            if (!string.IsNullOrEmpty(NewSupplier.moredetails.Country))
            {
                if (!string.IsNullOrEmpty(NewSupplier.moredetails.CountryISO2))
                {
                    NewSupplier.moredetails.SelectedCountry = NewSupplier.moredetails.CountryList.FirstOrDefault(x => x.ISO2 == NewSupplier.moredetails.CountryISO2);
                }
                else if (!string.IsNullOrEmpty(NewSupplier.moredetails.Country))
                {
                    NewSupplier.moredetails.SelectedCountry = NewSupplier.moredetails.CountryList.FirstOrDefault(x => x.country == NewSupplier.moredetails.Country);
                }
               
                if (NewSupplier.moredetails.SelectedCountry == null)
                {
                    var country = new CountrySingle() { country = NewSupplier.moredetails.Country, ISO2 = NewSupplier.moredetails.CountryISO2, ISO3 = NewSupplier.moredetails.CountryISO3 };
                    NewSupplier.moredetails.CountryList
                        .Add(country);
                   NewSupplier.moredetails.SelectedCountry = country;
                }
            }

            DataContext = NewSupplier;
        }


        private void Next_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            PelbevanValidate.MoveToNext(sender, e);
        }

        private void name_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Handled blocks the typed text when the helper returns true. The limits are 50 here
            // and for shop, 450 for address and email_Copy, 45 for GST and 100 in emailvalidator.
            e.Handled = PelbevanValidate.MaxLengthofTextBox(50, sender);
        }
        private void shop_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbevanValidate.MaxLengthofTextBox(50, sender);
        }
        private void adderss_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbevanValidate.MaxLengthofTextBox(450, sender);
        }
        private void email_Copy_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbevanValidate.MaxLengthofTextBox(450, sender);
        }

        private void gstno_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbevanValidate.MaxLengthofTextBox(45, sender);
        }
        private void Nopaste(object sender, System.Windows.Input.ExecutedRoutedEventArgs e)
        {
            PelbevanValidate.Nopastehere(e);
        }


        private void mob_PreviewTextInput(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Handled takes the helper's result, so a true result blocks the character. From 15
            // characters on, all typing is blocked. PreviewTextInput doesn't see pasted text,
            // which the Nopaste handler deals with.
            if ((sender as TextBox).Text.Length < 15)
            {
                e.Handled = PelbeVan.cs.PelbevanValidate.IsTextPhoneNumber(e.Text);
            }
            else
            {
                e.Handled = true;
            }
        }
        
        private void PhoneNumbervalidate(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // This is the same rule as mob_PreviewTextInput, for other phone fields.
            if ((sender as TextBox).Text.Length < 15)
            {
                e.Handled = PelbeVan.cs.PelbevanValidate.IsTextPhoneNumber(e.Text);
            }
            else
            {
                e.Handled = true;
            }
        }

        private void gstno_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.TextChangeToUpper(sender, e);
        }

        private void taxperadd_Click(object sender, RoutedEventArgs e)
        {
            NewSupplier.moredetails.AddTagList();
        }

        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            // When SaveSupplier returns false, the window stays open with the entered values.
            if (await NewSupplier.SaveSupplier())
            {
                // A copy is stored in the static inventory field, not the form's working object.
                ZendeRix.Models.InvetoryModel._supplierModel = NewSupplier.ShallowCopy();
                ZendeRix.cs.MessageBox2.GetService().ShowN("Supplier save Successfully");
                CloseTheWindow();
            }
        }


        private void btn_Copy_Click(object sender, RoutedEventArgs e)
        {
            CloseTheWindow();
        }

        private void emailvalidator(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            e.Handled = PelbevanValidate.MaxLengthofTextBox(100, sender);
        }

        private void NumericOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NumericOnly(sender, e);
        }

        private void chipTag_DeleteClick(object sender, RoutedEventArgs e)
        {
            // The tag to remove is identified by the chip's content text.
            NewSupplier.moredetails.RemoveTag((sender as MaterialDesignThemes.Wpf.Chip).Content.ToString());
        }

        private void CloseTheWindow()
        {
            // GetWindow returns null when the control isn't hosted in a window, and the
            // null-conditional call then skips Close.
            var parentWindow = System.Windows.Window.GetWindow(this);
            parentWindow?.Close();
        }

        private void ContryCode_DropDownClosed(object sender, EventArgs e)
        {

            NewSupplier.moredetails.ReloadCountry();

        }

        private void btn_AddContactDetails_Click(object sender, RoutedEventArgs e)
        {
            NewSupplier.moredetails.AddContactDetails();
        }
    }
}
