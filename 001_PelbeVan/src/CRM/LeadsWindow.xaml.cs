/*
 * Edits a lead through LeadsWindowVM, either a new lead or an existing LeadsModel, and lists the
 * lead's activities from ActivitiesHelper once the window has loaded. Activities exist only for a
 * lead with an idx; adding one opens ActivityEditor modally and reloads the list afterwards. Key
 * handlers move focus between the mobile number input, the MobNo suggestion list and Email, and
 * Escape closes the suggestions popup. A text filter limits a field to digits and periods, and a
 * header click shows or hides the references panel.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.VM.Crm;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Grid = System.Windows.Controls.Grid;

namespace PelbeVan.CRM
{
    /// <summary>
    /// Interaction logic for Leads.xaml
    /// </summary>
    public partial class LeadsWindow : Wpf.Ui.Controls.FluentWindow
    {
        private LeadsWindowVM VM;
        /// <summary>
        /// Counts Up presses made while MobNo's first item is selected; on the second press focus
        /// returns to the mobile number input and the count goes back to zero.
        /// </summary>
        int upPressesAtTop = 0;
        public LeadsWindow()
        {
            VM = new LeadsWindowVM();

            // The view model is set before InitializeComponent so bindings see it from the first
            // load; CloseFn lets the view model close this window.
            this.DataContext = VM;
            InitializeComponent();
            VM.CloseFn = (() =>
            {
                this.Close();
            });

            // Load activities once the window is open.
            this.Loaded += async (_, __) => await LoadActivitiesAsync();
        }

        public LeadsWindow(ZendeRix.Models.LeadsModel leads)
        {
            VM = new LeadsWindowVM(leads);
            this.DataContext = VM;
            InitializeComponent();
            VM.CloseFn = (() =>
            {
                this.Close();
            });

            this.Loaded += async (_, __) => await LoadActivitiesAsync();
        }

        // -------- Activities panel ----------
        private async System.Threading.Tasks.Task LoadActivitiesAsync()
        {
            // A null view model, a null lead or an empty idx all count as an unsaved lead, which
            // cannot have activities yet.
            string leadIdx = VM?.leadsMain?.idx ?? "";
            if (string.IsNullOrEmpty(leadIdx))
            {
                lblNoActivities.Visibility = System.Windows.Visibility.Visible;
                lblNoActivities.Text = "Save the lead first to log activities.";
                lstActivities.ItemsSource = null;
                return;
            }

            try
            {
                var list = await ZendeRix.cs.ActivitiesHelper.GetForLeadAsync(leadIdx);
                lstActivities.ItemsSource = list;
                if (list.Count == 0)
                {
                    lblNoActivities.Visibility = System.Windows.Visibility.Visible;
                    lblNoActivities.Text = "No activities logged for this lead yet.";
                }
                else
                {
                    lblNoActivities.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            catch
            {
                // Any exception in the try block lands here; the list keeps whatever ItemsSource
                // it held before.
                lblNoActivities.Visibility = System.Windows.Visibility.Visible;
                lblNoActivities.Text = "Could not load activities.";
            }
        }

        private async void AddActivity_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            string leadIdx = VM?.leadsMain?.idx ?? "";
            if (string.IsNullOrEmpty(leadIdx))
            {
                PelbeVan.cs.MessageBox1.ShowI("Save this lead first, then you can log activities for it.",
                    "Activities", 2);
                return;
            }

            var editor = ActivityEditor.NewForLead(leadIdx, VM?.leadsMain?.FullName ?? "");
            var ok = editor.ShowDialog();
            // The editor is modal; only a true dialog result, not false or null, reloads the list.
            if (ok == true) await LoadActivitiesAsync();
        }

        private void NextTab(object sender, KeyEventArgs e)
        {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }

        private void MobNo_KeyUp(object sender, KeyEventArgs e)
        {
            // Down with the popup open and at least one suggestion moves focus into MobNo and
            // selects the first entry; Enter with the popup closed and a mobile number entered
            // jumps to Email.
            if (e.Key == Key.Down)
            {
                if (VM.leadsMain.leadsviewPopup == true && VM.leadsMain.listLead != null && VM.leadsMain.listLead.Any())
                {
                    MobNo.Focus();
                    MobNo.SelectedIndex = 0;
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Enter)
            {
                if (VM.leadsMain.leadsviewPopup == false && !string.IsNullOrEmpty(VM.leadsMain.Mobile))
                {
                    Email.Focus();
                    e.Handled = true;
                }
            }
        }

        private void MobNo_KeyDown(object sender, KeyEventArgs e)
        {
            // Marks Enter handled on key down while a MobNo suggestion is selected, so the event
            // is not routed further.
            if (e.Key == Key.Enter && MobNo.SelectedIndex >= 0)
            {
                e.Handled = true;
            }
        }

        private async void MobNo_KeyUp_1(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                if (MobNo.SelectedIndex >= 0)
                {
                    e.Handled = true;
                }
            }
            else if (e.Key == Key.Up)
            {
                // Only presses at index 0 count, so the user leaves the list by pressing Up twice
                // at the top.
                if (MobNo.SelectedIndex == 0)
                {
                    upPressesAtTop++;
                    if (upPressesAtTop == 2)
                    {
                        Mobile.FocusMobileNumber();
                        upPressesAtTop = 0;
                        e.Handled = true;
                    }
                }
            }
            else if (e.Key == Key.Escape)
            {
                // Escape closes the suggestions popup through the view model and returns focus to
                // the mobile number input.
                VM.leadsMain.leadsviewPopup = false;
                Mobile.FocusMobileNumber();
                e.Handled = true;
            }
        }

        private void NumericOnly(object sender, TextCompositionEventArgs e)
        {
            // Setting Handled to true rejects the typed text, so a true result from IsTextNumeric
            // blocks the input.
            e.Handled = IsTextNumeric(e.Text);
        }

        private static bool IsTextNumeric(string str)
        {
            // Matches any character other than a digit or a period: "7" or "." gives false and is
            // accepted, while "a" or "-" gives true and is blocked.
            Regex reg = new Regex("[^0-9.]");
            return reg.IsMatch(str);
        }

        // Toggle References Section
        private void HeaderGrid_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            ToggleReferencesSection();
        }

        private void ToggleReferencesSection()
        {
            // From Collapsed the panel expands with an up chevron; any other visibility, including
            // Hidden, collapses it with a down chevron.
            if (pnlReferencesContent.Visibility == Visibility.Collapsed)
            {
                pnlReferencesContent.Visibility = Visibility.Visible;
                iconToggleReferences.Symbol = SymbolRegular.ChevronUp24; // ▲
            }
            else
            {
                pnlReferencesContent.Visibility = Visibility.Collapsed;
                iconToggleReferences.Symbol = SymbolRegular.ChevronDown24; // ▼
            }
        }
    }
}
