/*
 * Page code-behind that makes a new JobcardTypeVM its data context and gives that view model
 * delegates for focusing named controls and restyling the submit button, so the VM drives the form
 * without holding controls. Handlers switch panels by data source, filter numeric input, select
 * text on focus and forward keys to a shared tab helper.
 */
using ZendeRix.VM.Services;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.Pages.Services
{
    /// <summary>
    /// Interaction logic for CreateJobCard.xaml
    /// </summary>
    public partial class CreateJobCard : Page
    {
        JobcardTypeVM VM;
        public CreateJobCard()
        {
            DataContext = VM = new JobcardTypeVM();
            InitializeComponent();
            VM.Focustype = () => { formtype.Focus(); };
            VM.FocusOption = () => { options.Focus(); };
            VM.txtNestedOption = () => { txtNestedOption.Focus(); };
            // FindResource throws if the key is missing, and a resource that is not a Style
            // becomes null here.
            VM.btnSumbitStyle = (value) => { btnSumbit.Style = this.FindResource(value) as Style; };

            VM.HeadFocus = () => { Head.Focus(); };
            VM.UiTypeFocus = () => { UiType.Focus(); };
            VM.txtQtyFocus = () => { txtQty.Focus(); };
        }

        private void Datafrom_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (datafrom.SelectedItem is null)
                return;
            // Any choice other than "Manual" (case ignored) shows the database data panel instead
            // of the options panel.
            if ((datafrom.SelectedItem as ComboBoxItem).Content.ToString().ToLower() == "manual")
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

        #region Fcus textbox setting

        private void NumericOnly(object sender, System.Windows.Input.TextCompositionEventArgs e)
        {
            // Handled set to true drops the typed text: "7" or "." passes, "a" is rejected.
            e.Handled = IsTextNumeric(e.Text);

        }
        private static bool IsTextNumeric(string str)
        {
            System.Text.RegularExpressions.Regex reg = new System.Text.RegularExpressions.Regex("[^0-9.]");
            return reg.IsMatch(str);

        }
        private void GotFocusTextBox(object sender, System.Windows.RoutedEventArgs e)
        {
            (sender as System.Windows.Controls.TextBox).CaretIndex = (sender as System.Windows.Controls.TextBox).Text.Length;
            (sender as System.Windows.Controls.TextBox).SelectAll();
        }

        #endregion

        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
        {
            cs.PelbeVanHelper1.NextTab(sender, e);
        }
       
    }
}
