/*
 * Page code-behind for the dead stock report. On each Loaded it places a report export control in
 * the main window's right header and hooks the view model's DataLoaded event, but it loads data
 * only the first time. Unloaded removes the header control, and every DataLoaded pushes the view
 * model's status and category selections back into the filter combos.
 */
using PelbeVan.UI.reports;
using PelbeVan.ViewModel;
using ZendeRix.Constants;
using ZendeRix.VM.Stock;
using System;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.Pages.Stock {
    public partial class DeadStockReport : Page {
        /// <summary>
        /// Per page instance; it is set before the await, so a Loaded arriving during the load does
        /// not start another.
        /// </summary>
        private bool _loadedOnce = false;
        private UC_ReportExport _exportControl;
        public DeadStockReport() {
            InitializeComponent();

            this.Loaded += DeadStockReport_Loaded;
            this.Unloaded += DeadStockReport_Unloaded;
        }

        private async void DeadStockReport_Loaded(object sender, RoutedEventArgs e) {
            // 1) 헤더 (UC_ReportExport: 새로고침/ PDF/ Word / Excel)
            SetBreadcrumbExport();

            if (this.DataContext is not DeadStockVM vm) {
                return;
            }
            // Removing before adding keeps a single handler when Loaded fires again after
            // returning to the page.
            vm.DataLoaded -= Vm_OnDataLoaded;
            vm.DataLoaded += Vm_OnDataLoaded;
            if (_loadedOnce) {
                return; // 이미 로드했으면 데이터 다시 불러오지 않음
            }
            _loadedOnce = true;
            // 2) 데이터 로드
            await vm.LoadAsync();
        }

        private void DeadStockReport_Unloaded(object sender, RoutedEventArgs e) {
            ClearBreadcrumbExport();
        }
        // (페이지 Loaded에서 필요 시 호출)
        private void SetBreadcrumbExport() {
            _exportControl = new UC_ReportExport {
                ReportType = PelbeVanReports.DeadStockReport,  // 동일 리포트명으로 처리
                DataContext = this.DataContext
            };
            // Path "." binds Data to the DataContext object itself.
            _exportControl.SetBinding(UC_ReportExport.DataProperty, new System.Windows.Data.Binding(".") {
                Source = this.DataContext
            });
            MainStatic.mainVM.RightHeaderContent = _exportControl;
        }

        private void ClearBreadcrumbExport() {
            // Clears only if the header still holds this control, so a control set by another page
            // is kept.
            if (MainStatic.mainVM.RightHeaderContent == _exportControl) {
                MainStatic.mainVM.RightHeaderContent = null;
            }
        }
        // 데이터 로드가 될 때마다 반영
        private void Vm_OnDataLoaded(object sender, EventArgs e) {
            if (sender is DeadStockVM vm) {
                SyncFilterCombos(vm);
            }
        }

        // 콤보 선택 값을 VM 값으로 강제 동기화
        private void SyncFilterCombos(DeadStockVM vm) {
            // Queued on the UI thread at Loaded priority rather than set inline, so it runs after
            // pending higher-priority work.
            Dispatcher.BeginInvoke(new Action(() => {
                // 상태 콤보
                StatusFilterCombo.SelectedValue = vm.SelectedIdleStatus;
                // 카테고리 콤보
                CategoryFilterCombo.SelectedValue = vm.SelectedCategory;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }
    }
}
