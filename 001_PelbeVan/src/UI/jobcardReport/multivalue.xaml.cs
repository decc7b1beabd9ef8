/*
 * Loads the XAML layout of the multi-value report field; the code-behind adds no logic of its own.
 */
using System.Windows.Controls;

namespace PelbeVan.UI.jobcardReport
{
    public partial class multiValue : UserControl
    {
        public multiValue()
        {
            InitializeComponent();
        }

        private void spnlJCDetails_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {

        }
    }
}
