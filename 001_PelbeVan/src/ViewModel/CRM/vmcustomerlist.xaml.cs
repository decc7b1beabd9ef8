/*
 * Shows a customer search bound to a CustomerListSearchVM. It reruns the search after the
 * add-customer dialog and exports the current results to Excel.
 */
using PelbeVan.cs;
using ZendeRix.cs;
using ZendeRix.Models;
using System.Windows;
using System.Windows.Controls;
using ZendeRix;
using ZendeRix.Constants;

namespace PelbeVan.ViewModel.CRM
{
	/// <summary>
	/// Interaction logic for vmCustomerList.xaml
	/// </summary>
	public partial class vmCustomerList : UserControl
	{

		private CustomerListSearchVM VM = new CustomerListSearchVM();
		public vmCustomerList()
		{
			InitializeComponent();
			DataContext = VM;
		}

		private void button2_Click(object sender, RoutedEventArgs e)
		{
			VM.SearchCustomer();
		}

		private void button1_Copy_Click(object sender, RoutedEventArgs e)
		{
			PelbeVanHelper2.GetService().OpenCustomerAdd();
				// Searches again after the add dialog so a new customer can appear.
				VM.SearchCustomer();
		}

		private void button1_Copy3_Click(object sender, RoutedEventArgs e)
		{
            // Converts the current result list to a table before export.
            PelbeVanExcelHelper.ToExcel("Customer List", ZendeRixHelper.ToDataTablex1(VM._result));
		}
	}
}
