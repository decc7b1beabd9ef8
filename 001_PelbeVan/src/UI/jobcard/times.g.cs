namespace PelbeVan.UI.jobcard {
    public class times : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        internal PelbeVan.Controls.TimePicker tim_checkin;
        private bool _contentLoaded;
        public times() {
            InitializeComponent();
        }
        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e) {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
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
            System.Uri resourceLocater = new System.Uri("/PelbeVan;V8.6.0.2;component/ui/jobcard/times.xaml", System.UriKind.Relative);
            #line 1 "..\..\..\..\..\SincA\UI\jobcard\times.xaml"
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
            this.tim_checkin = ((PelbeVan.Controls.TimePicker)(target));
            return;
            }
            this._contentLoaded = true;
        }
    }
}
