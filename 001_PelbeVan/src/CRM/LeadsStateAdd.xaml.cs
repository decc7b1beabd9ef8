/*
 * Builds a lead-state form around LeadsStateAddVM and hands it the caller's cancellation source
 * and an action that closes the host window.
 */
using PelbeVan.cs;
using ZendeRix.VM.Crm;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.CRM
{
    public partial class LeadsStateAdd : UserControl
    {
        public LeadsStateAdd(CancellationTokenSource _cancellationToken)
        {
            LeadsStateAddVM VM = new LeadsStateAddVM()
            {
                CancellationToken = _cancellationToken
            };
            // The window is looked up when the action runs, because none hosts the control yet
            // during construction.
            VM.CloseWindow = new Action(() =>
            {
                Window.GetWindow(this)?.Close(); // Close the parent window
            });
            DataContext = VM;
            InitializeComponent();
        }
    }
}
