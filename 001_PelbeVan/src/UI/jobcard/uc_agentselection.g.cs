namespace PelbeVan.UI.jobcard {
    public class UC_AgentSelection : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        private ZendeRix.Models.SalesModel.InvoiceMainDatas InvoiceDtx;
        internal System.Windows.Controls.ComboBox SalesManCombo;
        internal Wpf.Ui.Controls.TextBox AgentCom;
        private bool _contentLoaded;
        public UC_AgentSelection(ZendeRix.Models.SalesModel.InvoiceMainDatas _InvoiceDtx) {
            InvoiceDtx = _InvoiceDtx;
            this.DataContext = InvoiceDtx;
            InitializeComponent();
        }
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            agentload();
        }
        public async System.Threading.Tasks.Task agentload() {
            await ZendeRix.Models.Sealed.PelbevanPref._hrmModel.LoadEmployeeList();
            SalesManCombo.ItemsSource = ZendeRix.Models.Sealed.PelbevanPref._hrmModel.staffAgents;
            SalesManCombo.Items.Refresh();
            if (InvoiceDtx != null) {
                SalesManCombo.SelectedValue = !string.IsNullOrEmpty(InvoiceDtx.Orderx.BookingAgent) ? InvoiceDtx.Orderx.BookingAgent : !string.IsNullOrEmpty(InvoiceDtx.Agent) ? InvoiceDtx.Agent : "";
            }
        }
        /// <summary>
        /// InitializeComponent
        /// </summary>
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        public void InitializeComponent() {
            if (_contentLoaded) {
                return;
            }
            _contentLoaded = true;
            System.Uri resourceLocater = new System.Uri("/PelbeVan;V8.6.0.2;component/ui/jobcard/uc_agentselection.xaml", System.UriKind.Relative);
            #line 1 "..\..\..\..\..\SincA\UI\jobcard\uc_agentselection.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            #line default
            #line hidden
        }
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        internal System.Delegate _CreateDelegate(System.Type delegateType, string handler) {
            return System.Delegate.CreateDelegate(delegateType, this, handler);
        }
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            
            #line 11 "..\..\..\..\..\SincA\UI\jobcard\uc_agentselection.xaml"
            ((PelbeVan.UI.jobcard.UC_AgentSelection)(target)).Loaded += new System.Windows.RoutedEventHandler(this.UserControl_Loaded);
            
            #line default
            #line hidden
            return;
            case 2:
            this.SalesManCombo = ((System.Windows.Controls.ComboBox)(target));
            return;
            case 3:
            this.AgentCom = ((Wpf.Ui.Controls.TextBox)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
