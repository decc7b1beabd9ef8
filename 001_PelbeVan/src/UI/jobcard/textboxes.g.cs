namespace PelbeVan.UI.jobcard {
    public class Textboxes : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        internal Wpf.Ui.Controls.TextBox textdata;
        private bool _contentLoaded;
        public Textboxes() {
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
            System.Uri resourceLocater = new System.Uri("/PelbeVan;V8.6.0.2;component/ui/jobcard/textboxes.xaml", System.UriKind.Relative);
            #line 1 "..\..\..\..\..\SincA\UI\jobcard\textboxes.xaml"
            System.Windows.Application.LoadComponent(this, resourceLocater);
            #line default
            #line hidden
        }
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IComponentConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
            this.textdata = ((Wpf.Ui.Controls.TextBox)(target));
            
            #line 25 "..\..\..\..\..\SincA\UI\jobcard\textboxes.xaml"
            this.textdata.KeyDown += new System.Windows.Input.KeyEventHandler(this.NextTab);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
