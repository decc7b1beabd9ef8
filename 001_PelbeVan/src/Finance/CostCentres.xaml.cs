/*
 * Hosts a cost-centre form bound to a CostCentreAddVM, optionally preloading an existing cost
 * centre for editing.
 */
using ZendeRix.Models;
using ZendeRix.VM.Finance;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace PelbeVan.Finance
{
    /// <summary>
    /// Interaction logic for CostCentres.xaml
    /// </summary>
    public partial class CostCentres : FluentWindow
    {
        CostCentreAddVM VM = new();
        public CostCentres(Costcentre? _costcentrex)
        {
            InitializeComponent();
            // Preloading happens only for a non-null argument flagged as editing; otherwise VM
            // keeps its own costcentre.
            if (_costcentrex != null && _costcentrex.editing)
            {
                VM.costcentre = _costcentrex.ShallowCopy();
            }
            DataContext = VM;
            // Lets the view model close this window.
            VM.CloseAction = () => { this.Close(); };
        }
    }
}
