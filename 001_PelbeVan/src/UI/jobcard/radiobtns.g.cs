using System.Linq;

namespace PelbeVan.UI.jobcard {
    public class Radiobtns : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        public ZendeRix.Models.JobCardField _JobField;
        internal System.Windows.Controls.TextBlock tbHead;
        private bool _contentLoaded;
        public Radiobtns() {
            InitializeComponent();
            this.DataContextChanged += Radiobtns_DataContextChanged;
            this.Loaded += Radiobtns_Loaded;
        }
        private void Radiobtns_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            // Set the JobField reference and ensure proper selection state
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                RestoreRadioSelection();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
        // Recalculate JobField when DataContext changes
        private void Radiobtns_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                RestoreRadioSelection();
            }), System.Windows.Threading.DispatcherPriority.DataBind);
        }
        // Restore radio button selection using case-insensitive comparison
        private void RestoreRadioSelection() {
            var jobField = this.DataContext as ZendeRix.Models.JobCardField;
            if (jobField != null && jobField.Listitems != null && jobField.Listitems.Count > 0) {
                _JobField = jobField;
                if (!string.IsNullOrEmpty(jobField.val)) {
                    var savedValue = jobField.val.Trim();
                    foreach (var item in jobField.Listitems) {
                        bool shouldBeSelected = item.Name.Equals(savedValue, System.StringComparison.OrdinalIgnoreCase);
                        if (item.val != shouldBeSelected) {
                            item.val = shouldBeSelected;
                        }
                    }
                }
            }
        }
        private void NextTab(object sender, System.Windows.Input.KeyEventArgs e) {
            PelbeVan.cs.PelbeVanHelper1.NextTab(sender, e);
        }
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            _JobField = this.DataContext as ZendeRix.Models.JobCardField;
        }
        private async void RadioButton_Click(object sender, System.Windows.RoutedEventArgs e) {
            System.Windows.Controls.RadioButton? rbtn = sender as System.Windows.Controls.RadioButton;
            ZendeRix.Models.OptionsList? _opt = rbtn!.DataContext as ZendeRix.Models.OptionsList;
            if (_opt == null) return;
            if (_JobField == null)
                return;
            if (!(this.Tag is ZendeRix.Models.SalesModel.InvoiceMainDatas))
                return;
            if ((this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!.Data.Any(a => !string.IsNullOrEmpty(a.item_More.JobCardID) && a.item_More.JobFormName == _JobField.Head)) {
                var ids = (this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!.Data.Where(a => !string.IsNullOrEmpty(a.item_More.JobCardID) && a.item_More.JobFormName == _JobField.Head).ToList();
                foreach (var asd in ids) {
                    (this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!.RemoveData(asd, true, true);
                    PelbeVan.cs.MessageBox1.ShowN(asd.Name + " removed from the list!", "Removed");
                }
            }
            if (_opt.Items.Count > 0) {
                foreach (var itemIds in _opt.Items) {
                    (this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!._InvoiceData.Dispose1();
                    var masterItem = ZendeRix.Models.ItemsModel._itemList.ItemList
                        .FirstOrDefault(x => x.UID == itemIds.UID &&
                                            x.moredetails.ChildID == itemIds.childId &&
                                            x.moredetails.isChild == itemIds.isChild);
                    if (masterItem != null) {
                        await ZendeRix.cs.PelbeVanInvoiceHelper.ItemsMainToInvoiceData((this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!, false, masterItem);
                        (this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!._InvoiceData.Name = itemIds.Name.ToString();
                        (this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!._InvoiceData.qty = itemIds.Qty;
                        (this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!._InvoiceData.item_More.JobCardID = "OptionList";
                        (this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!._InvoiceData.item_More.JobFormName = _JobField.Head;
                        (this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!._InvoiceData.item_More.JobOptionName = _opt.Name;
                        await ZendeRix.cs.PelbeVanInvoiceHelper.InvoiceDataToList((this.Tag as ZendeRix.Models.SalesModel.InvoiceMainDatas)!);
                    }
                }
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
            System.Uri resourceLocater = new System.Uri("/PelbeVan;V8.6.0.2;component/ui/jobcard/radiobtns.xaml", System.UriKind.Relative);
            #line 1 "..\..\..\..\..\SincA\UI\jobcard\radiobtns.xaml"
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
            this.tbHead = ((System.Windows.Controls.TextBlock)(target));
            return;
            }
            this._contentLoaded = true;
        }
        [System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [System.CodeDom.Compiler.GeneratedCodeAttribute("PresentationBuildTasks", "10.0.10.0")]
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Never)]
        void System.Windows.Markup.IStyleConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 2:
            
            #line 41 "..\..\..\..\..\SincA\UI\jobcard\radiobtns.xaml"
            ((System.Windows.Controls.RadioButton)(target)).KeyDown += new System.Windows.Input.KeyEventHandler(this.NextTab);
            
            #line default
            #line hidden
            
            #line 44 "..\..\..\..\..\SincA\UI\jobcard\radiobtns.xaml"
            ((System.Windows.Controls.RadioButton)(target)).Click += new System.Windows.RoutedEventHandler(this.RadioButton_Click);
            
            #line default
            #line hidden
            break;
            }
        }
    }
}
