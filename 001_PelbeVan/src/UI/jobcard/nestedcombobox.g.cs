using System.Linq;

namespace PelbeVan.UI.jobcard {
    public class nestedCombobox : System.Windows.Controls.UserControl, System.Windows.Markup.IComponentConnector {
        private int lastLevel;
        internal System.Windows.Controls.TextBlock tbHead;
        internal System.Windows.Controls.Button btnClearAll;
        internal System.Windows.Controls.ItemsControl NestedList;
        internal System.Windows.Controls.ComboBox cmbLevel;
        private bool _contentLoaded;
        public nestedCombobox() {
            InitializeComponent();
            this.DataContextChanged += NestedCombobox_DataContextChanged;
            this.Loaded += NestedCombobox_Loaded;
        }
        private string lastName = string.Empty;
        private void NestedCombobox_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            RestoreNestedSelection();
            System.Threading.Tasks.Task.Delay(100).ContinueWith(_ => {
                this.Dispatcher.Invoke(() => {
                    RestoreNestedSelection();
                });
            });
            System.Threading.Tasks.Task.Delay(300).ContinueWith(_ => {
                this.Dispatcher.Invoke(() => {
                    RestoreNestedSelection();
                });
            });
            System.Threading.Tasks.Task.Delay(600).ContinueWith(_ => {
                this.Dispatcher.Invoke(() => {
                    RestoreNestedSelection();
                });
            });
            System.Threading.Tasks.Task.Delay(1000).ContinueWith(_ => {
                this.Dispatcher.Invoke(() => {
                    RestoreNestedSelection();
                });
            });
        }
        private void NestedCombobox_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e) {
            this.Dispatcher.BeginInvoke(new System.Action(() => {
                RestoreNestedSelection();
            }), System.Windows.Threading.DispatcherPriority.DataBind);
            System.Threading.Tasks.Task.Delay(200).ContinueWith(_ => {
                this.Dispatcher.Invoke(() => {
                    RestoreNestedSelection();
                });
            });
        }
        // Restore selection using the saved value
        private void RestoreNestedSelection() {
            try {
                if (base.DataContext is ZendeRix.Models.JobCardField jobCardField) {
                    var allOptions = new System.Collections.Generic.List<ZendeRix.Models.OptionsList>();
                    if (jobCardField.Listitems != null)
                        allOptions.AddRange(jobCardField.Listitems);
                    if (jobCardField.ListitemsIgnore != null)
                        allOptions.AddRange(jobCardField.ListitemsIgnore);
                    if (allOptions.Count == 0)
                        return;
                    ZendeRix.Models.OptionsList selectedOption = null;
                    if (!string.IsNullOrEmpty(jobCardField.val)) {
                        string savedValue = jobCardField.val.Trim();
                        selectedOption = allOptions.FirstOrDefault(opt => opt.id.Equals(savedValue, System.StringComparison.OrdinalIgnoreCase));
                        if (selectedOption == null)
                            selectedOption = allOptions.FirstOrDefault(opt => opt.Name.Equals(savedValue, System.StringComparison.OrdinalIgnoreCase));
                    }
                    if (selectedOption == null)
                        selectedOption = allOptions.Where(x => x.val).OrderByDescending(x => x.level).FirstOrDefault();
                    if (selectedOption != null) {
                        foreach (var opt in allOptions) opt.val = false;
                        var current = selectedOption;
                        while (current != null) {
                            current.val = true;
                            if (string.IsNullOrWhiteSpace(current.parent)) break;
                            current = allOptions.FirstOrDefault(x => x.Name.Equals(current.parent, System.StringComparison.OrdinalIgnoreCase));
                        }
                        lastLevel = selectedOption.level;
                        lastName = string.IsNullOrWhiteSpace(selectedOption.parent) ? selectedOption.Name : selectedOption.parent;
                        jobCardField.val = selectedOption.Name;
                        UpdateSelectedItemsDisplay();
                        ReloadNestedCombo(false);
                    } else {
                        ReloadNestedCombo(true);
                    }
                }
            } catch (System.Exception) { }
        }
        // Method to update the NestedList control with selected items
        private void UpdateSelectedItemsDisplay() {
            try {
                if (base.DataContext is ZendeRix.Models.JobCardField jobCardField && jobCardField.Listitems != null) {
                    var selectedPath = jobCardField.Listitems.Where(opt => opt.val).ToList();
                    // Only show parent levels, not the final selected child, prevents duplication
                    var parentsOnly = selectedPath.Where(parent => selectedPath.Any(child => !string.IsNullOrWhiteSpace(child.parent) && child.parent.Equals(parent.Name, System.StringComparison.OrdinalIgnoreCase))).ToList();
                    // Fallback in case we have no parents, just use the lowest level
                    if (parentsOnly.Count == 0 && selectedPath.Count > 0) {
                        parentsOnly.Add(selectedPath.OrderBy(x => x.level).First());
                    }
                    if (parentsOnly.Count > 0) {
                        NestedList.ItemsSource = new System.Collections.ObjectModel.ObservableCollection<ZendeRix.Models.OptionsList>(parentsOnly);
                        NestedList.Visibility = System.Windows.Visibility.Visible;
                    } else {
                        NestedList.ItemsSource = null;
                        NestedList.Visibility = System.Windows.Visibility.Collapsed;
                    }
                }
            } catch (System.Exception) { }
        }
        private void ComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
            if (!(base.DataContext is ZendeRix.Models.JobCardField))
                return;
            if (cmbLevel.SelectedItem == null)
                return;
            ZendeRix.Models.OptionsList opt = cmbLevel.SelectedItem as ZendeRix.Models.OptionsList;
            ZendeRix.Models.JobCardField jobCardField = base.DataContext as ZendeRix.Models.JobCardField;
            foreach (var x in jobCardField.Listitems) x.val = false;
            var current = opt;
            while (current != null) {
                current.val = true;
                if (string.IsNullOrWhiteSpace(current.parent)) break;
                current = jobCardField.Listitems.FirstOrDefault(x => x.Name.Equals(current.parent, System.StringComparison.OrdinalIgnoreCase));
            }
            lastLevel = opt.level;
            lastName = opt.Name;
            jobCardField.val = opt.Name;
            UpdateSelectedItemsDisplay();
            ReloadNestedCombo(false);
        }
        public void ReloadNestedCombo(bool clearAll = false) {
            if (!(base.DataContext is ZendeRix.Models.JobCardField))
                return;
            var currentjobcardfield = base.DataContext as ZendeRix.Models.JobCardField;
            if (clearAll) {
                lastLevel = 0;
                lastName = "";
                foreach (var x in currentjobcardfield.Listitems) x.val = false;
                NestedList.ItemsSource = null;
                NestedList.Visibility = System.Windows.Visibility.Collapsed;
                cmbLevel.ItemsSource = currentjobcardfield.Listitems.Where(x => string.IsNullOrEmpty(x.parent)).ToList();
                cmbLevel.Visibility = System.Windows.Visibility.Visible;
                return;
            }
            var lastSelected = currentjobcardfield.Listitems.Where(x => x.val).OrderByDescending(x => x.level).FirstOrDefault();
            bool lastHasChildren = lastSelected != null && currentjobcardfield.Listitems.Any(x => string.Equals(x.parent, lastSelected.Name, System.StringComparison.OrdinalIgnoreCase));
            string parentNameForEdit = lastHasChildren ? lastSelected.Name : (lastSelected != null && !string.IsNullOrWhiteSpace(lastSelected.parent)) ? lastSelected.parent : lastName;
            var siblings = currentjobcardfield.Listitems.Where(x => string.Equals(x.parent, parentNameForEdit, System.StringComparison.OrdinalIgnoreCase)).ToList();
            if (siblings.Count > 0) {
                cmbLevel.ItemsSource = siblings;
                cmbLevel.Visibility = System.Windows.Visibility.Visible;
                if (lastSelected != null && siblings.Contains(lastSelected))
                    cmbLevel.SelectedItem = lastSelected;
            } else {
                cmbLevel.ItemsSource = currentjobcardfield.Listitems.Where(x => string.IsNullOrEmpty(x.parent)).ToList();
                cmbLevel.Visibility = System.Windows.Visibility.Visible;
            }
        }
        private void btnClearAll_Click(object sender, System.Windows.RoutedEventArgs e) {
            var jobCardField = base.DataContext as ZendeRix.Models.JobCardField;
            if (jobCardField != null) {
                jobCardField.val = string.Empty;
                foreach (var x in jobCardField.Listitems) x.val = false;
            }
            NestedList.ItemsSource = null;
            NestedList.Visibility = System.Windows.Visibility.Collapsed;
            ReloadNestedCombo(true);
        }
        private void UserControl_Loaded(object sender, System.Windows.RoutedEventArgs e) {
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
            System.Uri resourceLocater = new System.Uri("/PelbeVan;V8.6.0.2;component/ui/jobcard/nestedcombobox.xaml", System.UriKind.Relative);
            #line 1 "..\..\..\..\..\SincA\UI\jobcard\nestedcombobox.xaml"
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
            #line 10 "..\..\..\..\..\SincA\UI\jobcard\nestedcombobox.xaml"
            ((PelbeVan.UI.jobcard.nestedCombobox)(target)).Loaded += new System.Windows.RoutedEventHandler(this.UserControl_Loaded);
            
            #line default
            #line hidden
            return;
            case 2:
            this.tbHead = ((System.Windows.Controls.TextBlock)(target));
            return;
            case 3:
            this.btnClearAll = ((System.Windows.Controls.Button)(target));
            
            #line 29 "..\..\..\..\..\SincA\UI\jobcard\nestedcombobox.xaml"
            this.btnClearAll.Click += new System.Windows.RoutedEventHandler(this.btnClearAll_Click);
            
            #line default
            #line hidden
            return;
            case 4:
            this.NestedList = ((System.Windows.Controls.ItemsControl)(target));
            return;
            case 5:
            this.cmbLevel = ((System.Windows.Controls.ComboBox)(target));
            
            #line 51 "..\..\..\..\..\SincA\UI\jobcard\nestedcombobox.xaml"
            this.cmbLevel.SelectionChanged += new System.Windows.Controls.SelectionChangedEventHandler(this.ComboBox_SelectionChanged);
            
            #line default
            #line hidden
            return;
            }
            this._contentLoaded = true;
        }
    }
}
