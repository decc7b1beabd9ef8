/*
 * Raises a static SelectFloor event on click, so every UCFloorButton instance reports to the same
 * subscribers, with the clicked element as sender.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan.UI.MainWindow
{
    /// <summary>
    /// Interaction logic for UCFloorButton.xaml
    /// </summary>
    public partial class UCFloorButton : UserControl
    {
        public static event EventHandler SelectFloor;

        public UCFloorButton()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (SelectFloor!=null)
            {
                SelectFloor.Invoke(sender, e);
            }
        }
    }
}
