using Newtonsoft.Json;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using ZendeRix.Models;
using static ZendeRix.Models.PrintDesignModel;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static PelbeVan.ViewModel.MORE.vmMarketPlace.MarketPlaceVM;

namespace PelbeVan.ViewModel.MORE
{
    /// <summary>
    /// Interaction logic for vmMarketPlace.xaml
    /// </summary>
    public partial class vmMarketPlace : UserControl
    {
        /// <summary>
        /// This instance is also the DataContext, so every binding in the view reads from it.
        /// </summary>
        public MarketPlaceVM VM = new MarketPlaceVM();
        public vmMarketPlace()
        {
            InitializeComponent();
            this.DataContext = VM;
        }

        private void listMenu_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listMenu.SelectedValue == null) return;
            string si = listMenu.SelectedValue.ToString();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            VM.GetPrintTemplates();
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            // Inside the item template, the button's DataContext is the PrintTemplateMd row. Any
            // other context gives null, and the VM methods return early on null.
            VM.SelectedPrintTemplate = (sender as Button).DataContext as PrintTemplateMd;
            VM.SavePrintTemplate();
        }

        private void btnPreview_Click(object sender, RoutedEventArgs e)
        {
            VM.SelectedPrintTemplate = (sender as Button).DataContext as PrintTemplateMd;
            VM.OpenPrintTemplatePreview();
        }

        public class MarketPlaceVM : INotifyPropertyChanged
        {
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }

            public ObservableCollection<PrintTemplateMd> PrintTemplates { get; set; } = new ObservableCollection<PrintTemplateMd>();

            private PrintFilterMd _printFilters = new PrintFilterMd();
            private PrintFilterSelectedMd _PrintFilterSelectedData = new PrintFilterSelectedMd();

            /// <summary>
            /// Set only after filters decode successfully, so a failed fetch is retried on the next
            /// call.
            /// </summary>
            bool IsFilterLoaded = false;
            public MarketPlaceVM()
            {
                // The method is async void, so the constructor returns before the filters arrive.
                // The combo boxes fill in when PrintFilters is replaced and raises its change.
                GetPrintFilter();
            }

            public PrintFilterMd PrintFilters
            {
                get => _printFilters;
                set
                {
                    if (_printFilters == value) return;
                    _printFilters = value;
                    OnPropertyChanged(nameof(PrintFilters));
                }
            }
            public PrintFilterSelectedMd PrintFilterSelectedData
            {
                get => _PrintFilterSelectedData;
                set
                {
                    if (_PrintFilterSelectedData == value) return;
                    _PrintFilterSelectedData = value;
                    OnPropertyChanged(nameof(PrintFilterSelectedData));
                }
            }

            private int _selectedTab;
            public int SelectedTab
            {
                get => _selectedTab; set
                {
                    if (_selectedTab == value) return;
                    _selectedTab = value;
                    OnPropertyChanged(nameof(SelectedTab));
                    // Changing tab retries the filter fetch. It only runs on tab 0 and only until
                    // it has loaded once.
                    GetPrintFilter();
                }
            }
            public PrintTemplateMd SelectedPrintTemplate { get; set; }

            private bool _printTemplatePreview;
            public bool PrintTemplatePreview
            {
                get => _printTemplatePreview; set
                {
                    if (_printTemplatePreview == value) return;
                    _printTemplatePreview = value;
                    OnPropertyChanged(nameof(PrintTemplatePreview));
                }
            }
            public System.Windows.Documents.FixedDocument fixedDoc { get; set; }

            /// <summary>
            /// Returns silently on a null response, success false, or decoded text that is not
            /// valid JSON. IsFilterLoaded then stays false.
            /// </summary>
            public async void GetPrintFilter()
            {
                if (IsFilterLoaded) return;
                if (SelectedTab != 0) return;
                var getgategories = await ZendeRixHelper.RestGet($"v2/getprintfilters", null);
                if (getgategories == null) return;
                if (!getgategories.success) return;
                var json = ZendeRix.cs.PelbeVanHelper1.DecodeBase64(getgategories.data);
                if (!ZendeRixHelper.IsValidJson(json)) return;
                PrintFilters = JsonConvert.DeserializeObject<PrintFilterMd>(json);
                // Preselects the first voucher type and paper size. FirstOrDefault gives null for
                // an empty list. country is left as "".
                PrintFilterSelectedData.voucher_type = PrintFilters.voucher_type.FirstOrDefault();
                PrintFilterSelectedData.paper_size = PrintFilters.paper_size.FirstOrDefault();
                IsFilterLoaded = true;
            }

            public void OpenPrintTemplatePreview()
            {
                if (SelectedPrintTemplate == null) return;
                // SelectedPrintTemplate and fixedDoc have plain setters, so their change
                // notifications are raised by hand here.
                OnPropertyChanged(nameof(SelectedPrintTemplate));
                PrintTemplatePreview = true;
                // PrintJson parses data again on each read. Invalid JSON yields an empty
                // PrintModelList instead of throwing.
                fixedDoc = PrintBulid.CreateFixedDocument(SelectedPrintTemplate.data, SelectedPrintTemplate.PrintJson);
                OnPropertyChanged(nameof(fixedDoc));
            }
            /// <summary>
            /// Posts the current filter selection as the request body. A failed or invalid response
            /// leaves the old list on screen.
            /// </summary>
            public async void GetPrintTemplates()
            {
                if (SelectedTab != 0) return;
                var geTemplates = await ZendeRixHelper.RestPost($"v2/getprinttemplates", PrintFilterSelectedData);
                if (geTemplates == null) return;
                if (!geTemplates.success) return;
                var json = ZendeRix.cs.PelbeVanHelper1.DecodeBase64(geTemplates.data);
                if (!ZendeRixHelper.IsValidJson(json)) return;
                // The collection is replaced, not refilled. The auto-property does not notify, so
                // the next line is needed for the ItemsControl to rebind.
                PrintTemplates = JsonConvert.DeserializeObject<ObservableCollection<PrintTemplateMd>>(json);
                OnPropertyChanged(nameof(PrintTemplates));
            }

            public async void SavePrintTemplate()
            {
                if (SelectedPrintTemplate == null) return;
                // id 12 with name "Simple A4" gives "12_Simple A4", saved as print\12_Simple
                // A4.json. Settings get the name without ".json".
                var fileName = $"{SelectedPrintTemplate.id}_{SelectedPrintTemplate.template_name}";
                var printDir = System.IO.Path.GetFullPath(System.IO.Directory.GetCurrentDirectory() + @"\print\");
                var filePath = System.IO.Path.GetFullPath(printDir + fileName + ".json");
                // GetFullPath resolves ".." segments in the template name. A path that ends up
                // outside the print folder is dropped without a message.
                if (!filePath.StartsWith(printDir, StringComparison.OrdinalIgnoreCase)) return;
                if (System.IO.File.Exists(filePath))
                {
                    // Any answer but Yes cancels before anything is written.
                    var res = await MessageBox2.GetService().ShowMD($"This template is already exist in you PC.\nDo you want to overwrite?", "Overwrite old Template", Constants.MessageBoxButton.YesNo, icon: Constants.MessageBoxImage.Question);
                    if (res != Constants.MessageBoxResult.Yes) return;
                }
                // The file is written before the default question, so it stays on disk whatever is
                // answered there.
                await cs.PelbeVanHelper.ToFile(filePath, SelectedPrintTemplate.data);
                var makeDefault = false;
                // Only these four voucher types, matched exactly and case-sensitively, are offered
                // as default and added to settings. Other types are only saved as files.
                if (SelectedPrintTemplate.voucher_type == "Estimate" ||
                    SelectedPrintTemplate.voucher_type == "Sales Order" ||
                    SelectedPrintTemplate.voucher_type == "Sales Return" ||
                    SelectedPrintTemplate.voucher_type == "Invoice")
                {
                    var res = await MessageBox2.GetService().ShowMD($"Make it default?", "", Constants.MessageBoxButton.YesNo, icon: Constants.MessageBoxImage.Question);
                    if (res == Constants.MessageBoxResult.Yes) makeDefault = true;
                }

                var groupSettings = false;
                if (SelectedPrintTemplate.voucher_type == "Estimate")
                {
                    SettingsModel._PelbevanSet.AddEstimateList(fileName, makeDefault);
                    groupSettings = true;
                }
                else if (SelectedPrintTemplate.voucher_type == "Sales Order")
                {
                    SettingsModel._PelbevanSet.AddOrderList(fileName, makeDefault);
                    groupSettings = true;
                }
                else if (SelectedPrintTemplate.voucher_type == "Sales Return")
                {
                    SettingsModel._PelbevanSet.AddReturnList(fileName, makeDefault);
                    groupSettings = true;
                }
                else if (SelectedPrintTemplate.voucher_type == "Invoice")
                {
                    SettingsModel._PelbevanSet.AddBillList1(fileName, makeDefault);
                    groupSettings = true;
                }

                // General settings are saved only when one of the lists above was changed.
                if (groupSettings) await PelbeVanSettingsHelper2.GetService().SaveGeneralSettings(SettingsModel._PelbevanSet);
            }

            public class PrintFilterMd
            {
                public ObservableCollection<string> voucher_type { get; set; } = new ObservableCollection<string> { };
                public ObservableCollection<string> paper_size { get; set; } = new ObservableCollection<string> { };
                public ObservableCollection<string> country { get; set; } = new ObservableCollection<string> { };

            }
            /// <summary>
            /// Raises change notifications so the combo boxes show the preselection made in
            /// GetPrintFilter. Fields start as "", so filters not chosen are posted as empty
            /// strings.
            /// </summary>
            public class PrintFilterSelectedMd : INotifyPropertyChanged
            {
                public event PropertyChangedEventHandler PropertyChanged;
                protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
                {
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
                }

                private string _voucher_type = "";
                public string voucher_type
                {
                    get => _voucher_type; set
                    {
                        if (_voucher_type == value) return;
                        _voucher_type = value;
                        OnPropertyChanged(nameof(voucher_type));
                    }
                }

                private string _paper_size = "";
                public string paper_size
                {
                    get => _paper_size; set
                    {
                        if (_paper_size == value) return;
                        _paper_size = value;
                        OnPropertyChanged(nameof(paper_size));
                    }
                }
                private string _country = "";
                public string country
                {
                    get => _country; set
                    {
                        if (_country == value) return;
                        _country = value;
                        OnPropertyChanged(nameof(country));
                    }
                }
                private string _searchKey = "";
                public string searchKey
                {
                    get => _searchKey; set
                    {
                        if (_searchKey == value) return;
                        _searchKey = value;
                        OnPropertyChanged(nameof(searchKey));
                    }
                }
            }

            public class PrintTemplateMd
            {
                public int id { get; set; }
                public string voucher_type { get; set; }
                public string paper_size { get; set; }
                public string template_name { get; set; }
                public double height { get; set; }
                public double width { get; set; }

                public double rating { get; set; }
                public string? image { get; set; }
                /// <summary>
                /// Drives the image's visibility in the template list. Null and "" both hide it.
                /// </summary>
                public bool HasImage => !string.IsNullOrEmpty(image);
                public string? description { get; set; }
                public DateTime created_at { get; set; }
                public string? data { get; set; }
                public PrintModelList PrintJson
                {
                    get
                    {
                        if (!ZendeRixHelper.IsValidJson(data)) return new PrintModelList();
                        return JsonConvert.DeserializeObject<PrintModelList>(data);
                    }
                }
                public string country { get; set; }
                public string status { get; set; }



            }
        }
    }
}
