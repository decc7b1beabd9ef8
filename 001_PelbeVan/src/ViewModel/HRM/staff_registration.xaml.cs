/*
 * Code-behind for a WPF staff registration page. It validates the form, then either saves a new
 * staff member through the view-model or writes an edit straight to the `staff_register` table
 * with a hand-built UPDATE. The view-model created in the constructor holds the staff member being
 * edited (`_tempStaff`) and the staff list, and most handlers read or reset that shared object. On
 * load the job-title combo is filled from `staff_jobtitle`, the list is reloaded and the date
 * pickers default to today. After a successful save or update, `Dispose` is called on
 * `_tempStaff`. Editing first loads a grid row's id into the view-model.
 */
using Newtonsoft.Json;
using PelbeVan.HRM;
using PelbeVan.Sales;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.ViewModel.HRM
{
    /// <summary>
    /// Interaction logic for staff_Registration.xaml
    /// </summary>
    public partial class staff_Registration
    {
        /// <summary>The page's view-model: the staff member the form edits and saves, its pickers, shifts and departments.</summary>
        private readonly ZendeRix.VM.Hrm.staff_RegistrationVM VM;

        /// <summary>
        /// ID is passed unchanged to the view-model constructor, and the page keeps no copy of its
        /// own.
        /// </summary>
        public staff_Registration(string ID)
        {
            InitializeComponent();
            // The view-model loads the record of a given ID for editing.
            DataContext = VM = new ZendeRix.VM.Hrm.staff_RegistrationVM(ID);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The job combo is filled before the staff list. If either step throws, the
                // remaining defaults below are not set.
                LoadJobCombobox();
                VM.LoadEmployeeList();
                
                // Join and opening dates default to today. The update path also falls back to
                // today if a picker is cleared.
                dt_staffjoindate.SelectedDate = DateTime.Now;
                Dp_StfOpDate.SelectedDate = DateTime.Now;
                cmbProTax.ItemsSource = PelbevanPref._govRules.proTax;
                // The sync button is shown only when the `essl_enable` setting is true.
                btnSync.Visibility = SettingsModel._PelbevanSet.essl_enable ? Visibility.Visible : Visibility.Collapsed;
            }
            catch (Exception ms)
            {
                cs.MessageBox1.ShowMD(ms.Message, "", ZendeRix.Constants.MessageBoxButton.OK, ZendeRix.Constants.MessageBoxImage.Error, false);
            }
            
        }
       
        /// <summary>
        /// Enter moves focus to the next element and is marked handled, so the control never
        /// receives it. Any other key on a ComboBox opens its drop-down if it is closed.
        /// </summary>
        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (e.Key == Key.Enter)
                {
                    TraversalRequest tRequest = new TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next);

                    if (Keyboard.FocusedElement is UIElement keyboardFocus)
                    {
                        keyboardFocus.MoveFocus(tRequest);
                    }
                    e.Handled = true;

                }
                else if (sender.GetType().ToString() == "System.Windows.Controls.ComboBox")
                {
                    // The `IsDropDownOpen` check avoids reopening a list that is already showing.
                    if (sender is ComboBox cb && !cb.IsDropDownOpen)
                    {
                        cb.IsDropDownOpen = true;
                    }
                }
            }
            catch (Exception ty)
            {
                cs.MessageBox1.ShowE(ty.Message);
            }
        }

        //add button click
        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            AddNewStaff();
        }

        /// <summary>
        /// The checks run in order, and only the first failing one shows its message and takes
        /// focus. `Save` runs only when name, gender, birth date and designation are all present.
        /// The list is reloaded and `_tempStaff` disposed only when `Save` returns true.
        /// </summary>
        private async void AddNewStaff()
        {
            if (txt_emp_fname.Text == "")
            {
                cs.MessageBox1.ShowN("Staff name should not be empty!", "Staff registration", 2);
                txt_emp_fname.Focus();
            }
            else if (cmb_emp_gender.Text == "")
            {
                cs.MessageBox1.ShowN("Select any gender!", "Staff registration", 2);
                cmb_emp_gender.Focus();
            }

            //dob
            else if (!date_emp_dob.SelectedDate.HasValue)
            {
                cs.MessageBox1.ShowN("Date of birth should not be empty!", "Staff registration", 2);
                date_emp_dob.Focus();
            }

            //designation
            else if (cmb_emp_job.SelectedItem == null)
            {
                cs.MessageBox1.ShowN("Select a designation!", "Staff registration", 2);
                cmb_emp_job.Focus();
            }

            //staff register
            else if (await VM._tempStaff.Save())
            {
                VM.LoadEmployeeList();
                VM._tempStaff.Dispose();
            }
        }

        //edit button click
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                //get selected item id
                if (dgstf_details.SelectedItem != null)
                {
                    // Grid rows are read as `DataRowView` and the id comes from the `id` column.
                    // If the cast fails, the catch below shows the error.
                    string ID = ((DataRowView)dgstf_details.SelectedItem).Row["id"].ToString();

                    EditStaff(ID);
                }
            }
            catch (Exception ms)
            {
                cs.MessageBox1.ShowE(ms.Message, "Employee details edit");
            }



        }

        public void EditStaff(string ID)
        {

            // The view-model loads the record first, and focus then goes to the first-name box for
            // editing.
            VM.EditStaff(ID);

            txt_emp_fname.Focus();


        }


        //disable method
        public void DisableData(string ID)
        {
            string Querytxt;

            // The row is marked 'Disabled' rather than deleted. The ID is escaped with `MEs`, and
            // a null ID becomes an empty string.
            Querytxt = "update `staff_register` set `status`='Disabled' where `idstaff_register`='" + PelbeVanDb.MEs(ID ?? "") + "';";

            ZendeRix.cs.PelbeVanDb.MySQLWork(Querytxt, "Disabled");

            // The list is reloaded so the changed status shows at once.
            VM.LoadEmployeeList();
        }



        //add job title btn

        private void Btn_addjobtitle_Click(object sender, RoutedEventArgs e)
        {
            addjobwind();
        }

        public void addjobwind()
        {
            // `ShowDialog` blocks until the job window closes, so the reload below picks up any
            // titles added there.
            new PelbeVan.HRM.salarydetails().ShowDialog();
            LoadJobCombobox();

        }

        private void Grid_Loaded(object sender, RoutedEventArgs e)
        {
            txt_emp_fname.Focus();
        }

        private void LoadJobCombobox()
        {
            // Items are cleared first so repeated calls do not duplicate titles.
            cmb_emp_job.Items.Clear();
            System.Data.DataTable dmn = ZendeRix.cs.PelbeVanDb.MySQLSelectAda("SELECT `id`, `jobtitle` AS 'jobtitle' FROM `staff_jobtitle`;", "");

            foreach (System.Data.DataRow dr in dmn.Rows)
            {
                // Each item carries the title as both `Content` and `Tag`, and keeps the whole
                // `DataRow` as its `DataContext`.
                ComboBoxItem cbi = new ComboBoxItem
                {
                    Content = dr["jobtitle"].ToString(),
                    Tag = dr["jobtitle"].ToString(),
                    DataContext = dr
                };
                cmb_emp_job.Items.Add(cbi);
            }

            // The first title is preselected, so a designation is chosen by default whenever the
            // table has rows.
            cmb_emp_job.SelectedIndex = 0;
        }
        private void Btn_update_staff_Click(object sender, RoutedEventArgs e)
        {
            // These are the same four checks as `AddNewStaff`, each stopping at the first missing
            // field.
            if (txt_emp_fname.Text == "")
            {
                cs.MessageBox1.ShowN("Staff name should not be empty!", "Staff registration", 2);
                txt_emp_fname.Focus();
            }
            else if (cmb_emp_gender.Text == "")
            {
                cs.MessageBox1.ShowN("Select any gender!", "Staff registration", 2);
                cmb_emp_gender.Focus();
            }

            //dob
            else if (!date_emp_dob.SelectedDate.HasValue)
            {
                cs.MessageBox1.ShowN("Date of birth should not be empty!", "Staff registration", 2);
                date_emp_dob.Focus();
            }

            //designation
            else if (cmb_emp_job.SelectedItem == null)
            {
                cs.MessageBox1.ShowN("Select a designation!", "Staff registration", 2);
                cmb_emp_job.Focus();
            }

            else
            {
                string joinDate;
                string dobdate;
                string OpDate;

                DateTime dateValue;

                //joining date check is first date selected
                dobdate = joinDate = OpDate = DateTime.Now.ToString("yyyy-MM-dd");

                if (date_emp_dob.SelectedDate.HasValue)
                {
                    dateValue = date_emp_dob.SelectedDate.Value;
                    dobdate = dateValue.ToString("yyyy-MM-dd");
                }
                if (dt_staffjoindate.SelectedDate.HasValue)
                {
                    dateValue = dt_staffjoindate.SelectedDate.Value;
                    joinDate = dateValue.ToString("yyyy-MM-dd");
                }
                if (Dp_StfOpDate.SelectedDate.HasValue)
                {
                    dateValue = Dp_StfOpDate.SelectedDate.Value;
                    OpDate = dateValue.ToString("yyyy-MM-dd");
                }

                //prepare more data json

                string json = ZendeRix.cs.PelbeVanDb.MEs(JsonConvert.SerializeObject(VM._tempStaff.HRMmore, ZendeRixHelper.JsonSettings));


                // Credit balances are stored negative and debit balances positive. For example,
                // 500 with Cr becomes -500, and -500 with Dr becomes 500. With no Dr/Cr selection,
                // the typed sign is kept.
                double OpAmt = ZendeRixHelper.ToDouble(Txt_StfOpAmt.Text);
                if (cmbDrCr.SelectedItem != null)
                {
                    if (OpAmt > 0 && cmbDrCr.SelectedValue.ToString().ToLower() == "cr")
                    {
                        OpAmt = OpAmt * -1;
                    }
                    else if (OpAmt < 0 && cmbDrCr.SelectedValue.ToString().ToLower() == "dr")
                    {
                        OpAmt = OpAmt * -1;
                    }
                }

                // Text fields are escaped with `MEs`, while dates and the amount are inserted as
                // formatted. The row is matched on the view-model's `id_staff_reg`, and the
                // designation comes from the combo's display text.
                if (PelbeVanDb.MySQLWork("update `staff_register` set `OpeningAmt`='" + OpAmt.ToString() + "', `fname_staff`='" + PelbeVanDb.MEs(txt_emp_fname.Text) + "',`lname_staff`='" + PelbeVanDb.MEs(txt_emp_lname.Text) +
                    "',`gender_staff`='" + PelbeVanDb.MEs(cmb_emp_gender.Text) + "',`qualification_staff`='" + PelbeVanDb.MEs(txt_qualif.Text) + "',`qualification_staff`='" + PelbeVanDb.MEs(txt_qualif.Text) + "',`address_staff`='" + PelbeVanDb.MEs(txt_emp_address.Text) +
                    "',`email_staff`='" + PelbeVanDb.MEs(txt_emp_email.Text) + "',`dob_staff`='" + dobdate + "', `joindate`='" + joinDate + "',`mob_staff`='" + PelbeVanDb.MEs(txt_emp_mobile.Text) + "',`blood_staff`='" + PelbeVanDb.MEs(txt_emp_blood.Text) +
                    "',`job_staff`='" + PelbeVanDb.MEs(cmb_emp_job.Text) + "',`salary_staff`='" + PelbeVanDb.MEs(txt_emp_salary.Text) + "',`OpeningDate`='" + OpDate + "', `moredetails`='" + json +
                    "' where `idstaff_register`='" + PelbeVanDb.MEs(Convert.ToString(VM._tempStaff.id_staff_reg) ?? "") + "';"))
                {
                    // The confirmation, `LastUpdated` and disposal happen only when `MySQLWork`
                    // reports success.
                    cs.MessageBox1.ShowN("Staff details updated!", "Updated", 2);
                    VM.LastUpdated();
                    VM._tempStaff.Dispose();
                }

                // The list is reloaded whether or not the update succeeded.
                VM.LoadEmployeeList();

            }


        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
        }



        /// <summary>
        /// While the box holds fewer than 15 characters, the phone-number helper decides whether
        /// each typed input is blocked. The length is checked before the new text is added, so with
        /// 14 characters one more is allowed, and at 15 all typing is refused.
        /// </summary>
        private void PhoneNumbervalidate(object sender, TextCompositionEventArgs e)
        {
            //validation
            if ((sender as TextBox).Text.Length < 15)
                e.Handled = PelbeVan.cs.PelbevanValidate.IsTextPhoneNumber(e.Text);

            else
                e.Handled = true;
        }

        private void name_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed input is blocked whenever the helper returns true for the limit of 50.
            e.Handled = cs.PelbevanValidate.MaxLengthofTextBox(50, sender);
        }

        //cancel btn click
        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Cancel only calls `Dispose` on the staff being edited. The list and the combo boxes
            // are left as they are.
            VM._tempStaff.Dispose();
        }

        private void Button_Click_4(object sender, RoutedEventArgs e)
        {
            // Appends an empty document entry to the staff member's extra details, which the
            // update serialises into `moredetails`.
            VM._tempStaff.HRMmore.docs.Add(new UploadDocument());
        }

        private void btnGovRules_Click(object sender, RoutedEventArgs e)
        {
            new Utilities.GovRulesWindow().ShowDialog();
            // `ItemsSource` is reassigned after the dialog closes so rule changes made there reach
            // the combo.
            cmbProTax.ItemsSource = PelbevanPref._govRules.proTax;
        }

        private void btnPrintStaff_Click(object sender, RoutedEventArgs e)
        {
            string ctpny = "Staff Register";
            // The same text is passed as both the title and the company-name argument.
            cs.PelbeVanHelper1.Gridtoprinttable("Staff Register", ctpny, dgstf_details);

        }

        private void btnExcStaff_Click(object sender, RoutedEventArgs e)
        {
            cs.PelbeVanExcelHelper.toExcel("Staff Register", dgstf_details);
        }

        private void btnSync_Click(object sender, RoutedEventArgs e)
        {
            // `showSync` is set before the sync call starts.
            VM.showSync = true;
            BiometricHelper.SyncUsersData();
        }

        private void btnDeleteUpload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The document removed is the one bound to the clicked button's row. Any exception
                // here is swallowed silently.
                VM._tempStaff.HRMmore.docs.Remove((sender as Button).DataContext as ZendeRix.Models.UploadDocument);
            }
            catch
            {

            }
        }
    }
}
