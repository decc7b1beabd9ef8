/*
 * Drives a lead-status window from LeadStatusAddVM. The constructor gives the view model actions
 * that close the window and move keyboard focus to the StatusAdd input or to the StatusList
 * control, so it can steer the form without touching controls. NextKey makes Enter move through
 * the fields the way Tab does.
 */
using PelbeVan.cs;
using PelbeVan.Sales;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using Button = Wpf.Ui.Controls.Button;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace PelbeVan.CRM
{
    /// <summary>
    /// Interaction logic for LeadStatusAdd.xaml
    /// </summary>
    public partial class LeadStatusAdd : Wpf.Ui.Controls.FluentWindow
    {
        AddStatus model = new AddStatus();
        int ff = 0;

        public LeadStatusAdd(LeadsModel _leadsx)
        {
            // The view model is set before InitializeComponent, so XAML bindings resolve against
            // it from the first load.
            this.DataContext = new LeadStatusAddVM();
            InitializeComponent();
            (this.DataContext as LeadStatusAddVM).CloseAction = new Action(() =>
            {
                this.Close();
            });
            (this.DataContext as LeadStatusAddVM).StatusAddFocus = new Action(() =>
            {
                this.StatusAdd.Focus();
            });
            (this.DataContext as LeadStatusAddVM).StatusListFocus = new Action(() =>
            {
                this.StatusList.Focus();
            });

        }
        /// <summary>
        /// On Enter, focus moves to the next element in tab order and the key is marked handled so
        /// it goes no further; any exception is shown in a message box rather than thrown.
        /// </summary>
        private void NextKey(object sender, System.Windows.Input.KeyEventArgs e)
        {
            try
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {

                    var wuc = new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next);
                    (System.Windows.Input.Keyboard.FocusedElement as UIElement)?.MoveFocus(wuc);

                    e.Handled = true;
                }
            }
            catch (Exception ex)
            {
                MessageBox1.ShowMD(ex.Message, "");
            }


        }

    }
}
