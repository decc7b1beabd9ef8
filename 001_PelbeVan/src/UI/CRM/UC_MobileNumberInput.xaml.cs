using PelbeVan.cs;
using ZendeRix.Constants;
using ZendeRix.cs;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.UI.CRM
{
    public partial class UC_MobileNumberInput : UserControl
    {
        #region Dependency Properties

        // MobileCountryCode: Two-way binding for a country code (e.g. "+91")
        public static readonly DependencyProperty MobileCountryCodeProperty =
            DependencyProperty.Register(
                nameof(MobileCountryCode),
                typeof(string),
                typeof(UC_MobileNumberInput),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        // MobileNumber: Two-way binding for the phone number
        public static readonly DependencyProperty MobileNumberProperty =
            DependencyProperty.Register(
                nameof(MobileNumber),
                typeof(string),
                typeof(UC_MobileNumberInput),
                new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        // MobileCountryCodeList: List of available country codes
        public static readonly DependencyProperty MobileCountryCodeListProperty =
            DependencyProperty.Register(
                nameof(MobileCountryCodeList),
                typeof(IEnumerable<CountryCodeInfo>),
                typeof(UC_MobileNumberInput),
                new PropertyMetadata(CountryCodes.CountryCodeList));

        // PlaceholderText: Placeholder for the mobile number box
        public static readonly DependencyProperty PlaceholderTextProperty =
            DependencyProperty.Register(
                nameof(PlaceholderText),
                typeof(string),
                typeof(UC_MobileNumberInput),
                new PropertyMetadata("Mobile Number"));


        // Configurable TabIndex for the country code ComboBox
        public static readonly DependencyProperty CountryCodeTabIndexProperty =
            DependencyProperty.Register(
                nameof(CountryCodeTabIndex),
                typeof(int),
                typeof(UC_MobileNumberInput),
                new PropertyMetadata(10));

        // Configurable TabIndex for the mobile number TextBox
        public static readonly DependencyProperty MobileNumberTabIndexProperty =
            DependencyProperty.Register(
                nameof(MobileNumberTabIndex),
                typeof(int),
                typeof(UC_MobileNumberInput),
                new PropertyMetadata(11));
        #endregion

        #region Properties

        // The mobile country code (e.g. +91). Two-way binding.
        public string MobileCountryCode
        {
            get => (string)GetValue(MobileCountryCodeProperty);
            set => SetValue(MobileCountryCodeProperty, value);
        }

        // The mobile number. Two-way binding.
        public string MobileNumber
        {
            get => (string)GetValue(MobileNumberProperty);
            set => SetValue(MobileNumberProperty, value);
        }

        // The list of country codes for the dropdown.
        public IEnumerable<CountryCodeInfo> MobileCountryCodeList
        {
            get => (IEnumerable<CountryCodeInfo>)GetValue(MobileCountryCodeListProperty);
            set => SetValue(MobileCountryCodeListProperty, value);
        }

        // Placeholder text for the mobile number box.
        public string PlaceholderText
        {
            get => (string)GetValue(PlaceholderTextProperty);
            set => SetValue(PlaceholderTextProperty, value);
        }

        // Tab index for country code ComboBox
        public int CountryCodeTabIndex
        {
            get => (int)GetValue(CountryCodeTabIndexProperty);
            set => SetValue(CountryCodeTabIndexProperty, value);
        }

        // Tab index for mobile number TextBox
        public int MobileNumberTabIndex
        {
            get => (int)GetValue(MobileNumberTabIndexProperty);
            set => SetValue(MobileNumberTabIndexProperty, value);
        }
        #endregion

        #region constructor
        public UC_MobileNumberInput()
        {
            InitializeComponent();

            // Always set MobCountryCodeList to USE the countrycodes class
            this.MobileCountryCodeList = CountryCodes.CountryCodeList;
        }
        #endregion

        #region function
        /// <summary>
        /// Focus the mobile number TextBox programmatically.
        /// Usage: myMobileControl.FocusMobileNumber();
        /// </summary>
        public void FocusMobileNumber()
        {
            MobileNumberTextBox?.Focus();
        }

        public void FocusCountryCode()
        {
            CountryCodeComboBox?.Focus();
        }
        #endregion
        #region Event handlers and validation

        /// <summary>
        /// KeyDown on both the combo box and the text box goes through the shared
        /// PelbeVan.cs.PelbeVanHelper1.NextTab.
        /// </summary>
        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        /// <summary>
        /// Setting Handled blocks the typed text. The length is checked before the new input, so at
        /// 14 characters one more is allowed, and at 15 every input is blocked. Below that, input
        /// is blocked whenever IsTextPhoneNumber returns true.
        /// </summary>
        private void PhoneNumbervalidate(object sender, TextCompositionEventArgs e)
        {
            if (sender is TextBox t)
            {
                if (t.Text.Length < 15)
                    e.Handled = PelbevanValidate.IsTextPhoneNumber(e.Text);
                else
                    e.Handled = true;
            }
        }

        //to set initial focus
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred focus with caret at the end

            MobileNumberTextBox.Dispatcher.BeginInvoke(new System.Action(() =>
            {
                // Queued at Input priority from the text box's Loaded event so focus is taken
                // after loading settles. The caret goes to the end, so an existing number is not
                // replaced by typing.
                MobileNumberTextBox.Focus();
                MobileNumberTextBox.CaretIndex = MobileNumberTextBox.Text?.Length ?? 0;
            }),
            System.Windows.Threading.DispatcherPriority.Input);
        }
        #endregion
    }
}
