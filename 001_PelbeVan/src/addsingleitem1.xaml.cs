/*
 * A single-field input window that runs one SQL statement and then closes. The statement is built
 * from two caller-given fragments with the typed value quoted between them. Save and Enter both
 * run it, and empty input only shows a message.
 */
using MaterialDesignThemes.Wpf;
using PelbeVan.cs;
using ZendeRix;
using ZendeRix.cs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan
{
	/// <summary>
	/// Interaction logic for addsingleitem1.xaml
	/// </summary>
	public partial class Window11 : Window
	{
		private readonly string sqlf;
		private readonly string sqll;

		public Window11(string sql1, string sql2,string title)
		{
		   sqlf = sql1;
			sqll=sql2;
			InitializeComponent();
			Title = title;
		}

		private void Button_Click_1(object sender, RoutedEventArgs e)
		{
			work();
		}

		public void work()
		{
			if (!string.IsNullOrEmpty(t1.Text)  )
			{
				
				// For example, sql1 "INSERT INTO t (c) VALUES (" with sql2 ")" and input abc
				// produce ...VALUES ('abc').
				PelbeVanDb.MySQLWork(sqlf + "'" + PelbeVanDb.MEs(t1.Text)  + "'" + sqll, "Inserted", "");
				Close();
			}
			else
			{
				MessageBox1.ShowMD("fill all filds");
			}
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			t1.Focus();
		}

		private void t1_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter) { work(); }
		}

		private void Button_Click(object sender, RoutedEventArgs e)
		{
			Close();
		}

		 
	}
}
