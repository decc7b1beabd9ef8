/*
 * Code-behind for a job-card form page. The constructor makes the page's view model its
 * DataContext and hands it delegates that move keyboard focus to named controls or swap the submit
 * button's style by resource key. This lets the view model steer the view without holding control
 * references. The remaining handlers switch panels based on the chosen data source, block
 * non-numeric typing, select a text box's content on focus and pass key presses to a shared tab
 * helper.
 */
using PelbeVan.cs;
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.Pages.Services
{
    public partial class CreateJobCard : Page
    {
        JobcardTypeVM VM;
        public CreateJobCard()
        {
            // The view model is the DataContext before the XAML loads, so bindings see it as soon
            // as they are created.
            this.DataContext = VM = new JobcardTypeVM();
            InitializeComponent();

            VM.Focustype = () => { formtype.Focus(); };
            VM.FocusOption = () => { options.Focus(); };
            VM.txtNestedOption = () => { txtNestedOption.Focus(); };
            VM.btnSumbitStyle = (value) => 
            { 
                // FindResource throws when the key is missing; a resource that is not a Style
                // becomes null through the cast.
                btnSumbit.Style = FindResource(value) as Style; 
            };
            VM.HeadFocus = () => { Head.Focus(); };
            VM.UiTypeFocus = () => { UiType.Focus(); };
            VM.txtQtyFocus = () => { txtQty.Focus(); };
        }

        private void Datafrom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (datafrom.SelectedItem == null) return;
            // Only an item whose text is "manual" in any letter case shows the options panel; any
            // other choice shows the database data.
            if ((((datafrom.SelectedItem as System.Windows.Controls.ComboBoxItem).Content).ToString().ToLower() == "manual"))
            {
                VM.UI.SpnlOptionsShow = true;
                VM.UI.dbdatasShow = false;
            }
            else
            {
                VM.UI.SpnlOptionsShow = false;
                VM.UI.dbdatasShow = true;
            }
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled cancels the typed text, so "7" or "." gets through and "a" or "-" is
            // dropped.
            e.Handled = IsTextNumeric(e.Text);
        }
        private static bool IsTextNumeric(string str)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^0-9.]");
            // Returns true when the text has any character other than a digit or a dot.
            return reg.IsMatch(str);
        }

        private void GotFocusTextBox(object sender, RoutedEventArgs e)
        {
            (sender as TextBox).CaretIndex = (sender as TextBox).Text.Length;
            (sender as TextBox).SelectAll();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
    }
}
