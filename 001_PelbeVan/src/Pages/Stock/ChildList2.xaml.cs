using System.Windows.Controls;
using PelbeVan.UI.Items;

namespace PelbeVan.Pages.Stock {
    public partial class ChildList2 : Page {
        private UC_ChildListHeaderActions _headerActions;

        public ChildList2() {
            // DataContext is set before InitializeComponent so XAML bindings attach to the shared
            // static VM from the start.
            DataContext = ZendeRix.VM.Stock.ChildListVmStatic.VM;
            InitializeComponent();
        }

        private void Page_Loaded(object sender, System.Windows.RoutedEventArgs e) {
            SetHeaderContent();

            // TotalCount가 0이면 전체 자식 목록을 로드
            if (DataContext is ZendeRix.VM.Stock.ChildListVM vm) {
                // The static VM outlives the page, so children load only on the first visit. The
                // task is not awaited.
                if (vm.totalChildCount==0) {
                    _ = vm.LoadAllChildrenAsync();
                }
            }
        }

        private void Page_Unloaded(object sender, System.Windows.RoutedEventArgs e) {
            ClearHeaderContent();
        }

        private void SetHeaderContent() {
            // 헤더 버튼 컨트롤을 생성하고 DataContext를 이 페이지의 VM으로 설정
            _headerActions = new UC_ChildListHeaderActions {
                DataContext = DataContext
            };

            // 메인화면 우측 헤더에 컨트롤 삽입
            PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = _headerActions;
        }

        private void ClearHeaderContent() {
            // 현재 이 페이지의 컨트롤이 삽입되어 있다면 제거
            if (PelbeVan.cs.MainStatic.mainVM.RightHeaderContent == _headerActions) {
                PelbeVan.cs.MainStatic.mainVM.RightHeaderContent = null;
            }
        }
    }
}
