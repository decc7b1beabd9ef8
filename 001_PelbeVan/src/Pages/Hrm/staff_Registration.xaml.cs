    /*
     * Code-behind for the staff registration page: it clears a wage type, asks the view model to
     * load couriers when a delivery check box changes, caps what is typed into a text box, and
     * turns Enter into a move to the next control so that barcodes ending in Enter step through
     * the fields. Each handler reads DataContext at the moment it runs, and the two view model
     * handlers do nothing when DataContext is not the expected type.
     */
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    namespace PelbeVan.Pages.Hrm
    {
        /// <summary>
        /// staff_Registration.xaml 的交互逻辑
        /// </summary>
        public partial class staff_Registration
        {
            public staff_Registration()
            {
                InitializeComponent();
            }
            private void ClearWageType_Click(object sender, RoutedEventArgs e)
            {
                var vm = DataContext as ZendeRix.Models.HrmModel;
                // The null-conditional chain skips the reset when DataContext is not an HrmModel,
                // or when the staff or its HRMmore object is missing.
                if (vm?._tempStaff?.HRMmore != null)
                {
                    vm._tempStaff.HRMmore.WageType = "";
                }
            }
            private void DeliveryBoyCheck_Changed(object sender, RoutedEventArgs e)
            {
                var vm = DataContext as ZendeRix.VM.Hrm.staff_RegistrationVM;
                // This runs on every change of the check box, and its result is not awaited, so
                // the handler returns before loading finishes.
                vm?.LoadGalnorioCouriersAsync();
            }
            /// <summary>   
            /// 设置文本框的输入字符上限   
            /// </summary>
            private void name_PreviewTextInput(object sender, TextCompositionEventArgs e)
            {
                // Setting Handled to true drops the typed text, and that happens whenever the
                // helper returns true for the limit of 50.
                e.Handled = PelbeVan.cs.PelbevanValidate.MaxLengthofTextBox(50, sender);
            }
            /// <summary>   
            /// 扫捕码时模拟Enter事件  
            /// </summary>   
            private void NextTab(object sender, KeyEventArgs e)
            {
                try
                {
                    // Enter moves focus forward. Any other key pressed on a ComboBox whose list is
                    // closed opens that list.
                    if (e.Key == Key.Enter)
                    {
                        //快速扫描条型码的时候,要将条码加回车键,做一个回车模拟成TAB处理  
                        TraversalRequest tRequest = new(FocusNavigationDirection.Next);
                        if (Keyboard.FocusedElement is UIElement keyboardFocus)
                        {
                            keyboardFocus.MoveFocus(tRequest);
                        }
                        // Marking Enter handled stops it from being processed further once focus
                        // has moved.
                        e.Handled = true;
                    }
                    else if (sender.GetType().ToString() == "System.Windows.Controls.ComboBox" && !(sender as ComboBox).IsDropDownOpen)
                    {
                        (sender as ComboBox).IsDropDownOpen = true;    //Combobox打开Drop 下拉
                    }
                }
                catch (Exception e1)
                {
                    cs.MessageBox1.ShowE(e1.Message);
                }
            }
        }
    }
