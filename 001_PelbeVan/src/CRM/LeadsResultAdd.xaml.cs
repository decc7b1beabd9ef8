/*
 * Hosts a lead-result form whose view model, LeadResultAddVM, closes the surrounding window when
 * it asks to.
 */
using ZendeRix.cs;
using ZendeRix.Models;
using ZendeRix.VM.Crm;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.CRM
{
    public partial class LeadsResultAdd : UserControl
    {
        public LeadsResultAdd()
        {
            InitializeComponent();
            LeadResultAddVM VM = new LeadResultAddVM();
            this.DataContext = VM;
            Loaded += (s, e) =>
            {
                // The window is looked up on Loaded because GetWindow returns null before the
                // control sits in a window; the close action keeps that window.
                var parentWindow = Window.GetWindow(this);
                VM.CloseWindow = new Action(() =>
                {
                    parentWindow?.Close(); // Close the parent window
                });
            };
        }
    }
}
