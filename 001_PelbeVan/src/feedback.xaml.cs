using System.Printing;
using System.Windows;

namespace PelbeVan
{
	/// <summary>
	/// Interaction logic for feedback.xaml
	/// </summary>
	public partial class Feedback : Window
	{

		/// <summary>
		/// The window has only its generated components and no logic of its own.
		/// </summary>
		public Feedback()
		{
			this.InitializeComponent();
		}
   


   
  }
}
