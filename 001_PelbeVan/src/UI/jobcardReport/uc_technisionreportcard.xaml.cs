/*
 * Code-behind that only loads the technician report card's XAML layout.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.jobcardReport
{
    public partial class UC_TechnisionReportCard : UserControl
    {
        public UC_TechnisionReportCard()
        {
            InitializeComponent();
        }
    }
}
