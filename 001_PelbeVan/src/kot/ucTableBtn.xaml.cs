/*
 * User control that draws one table from an OrderTable. The constructor sets the status colour,
 * the edit buttons and the chair layout, and the click handlers report through four static events.
 * Because the events are static, every subscriber hears clicks from all instances, and the sender
 * tells them apart: the OrderTable for tbladd, the control itself for the other three. The editing
 * handlers change the button layout only when the matching event has a subscriber.
 */
using MaterialDesignThemes.Wpf;
using ZendeRix.Models.SalesModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PelbeVan.kot
{
    /// <summary>
    /// Interaction logic for ucTableBtn.xaml
    /// </summary>
    public partial class UCTableBtn : UserControl
    {
        public static event EventHandler tbladd;
        public static event EventHandler tbladdx;
        public static event EventHandler tblSavex;
        public static event EventHandler tblDeletex;
        /// <summary>
        /// True only when the control is built in edit mode, which stops table clicks from raising
        /// tbladd.
        /// </summary>
        private bool editbtnx = false;
        public UCTableBtn(OrderTable tbl = null, bool editx = false)
        {
            InitializeComponent();
            // A null table is replaced with a default OrderTable so the checks below can read it.
            if (tbl == null)
            {
                tbl = new OrderTable();
            }
            this.DataContext = tbl;
            if (editx)
            {
                editbtnx = editx;
                deletebtn.Visibility = Visibility.Visible;
                editbtn.Visibility = Visibility.Visible;
            }
            else
            {
                deletebtn.Visibility = Visibility.Hidden;
                editbtn.Visibility = Visibility.Hidden;
            }
            if (tbl.Selected)
            {
                statuscolor.Background = new SolidColorBrush(System.Windows.Media.Colors.Red);
            }
            else
            {
                statuscolor.Background = new SolidColorBrush(System.Windows.Media.Colors.Green);
            }
            // Majlis and Hut types hide all four chair cards and show their own image instead,
            // ignoring the chair count.
            if (tbl.TableType == "Majlis" || tbl.TableType == "Hut")
            {
                BChir.Visibility = Visibility.Hidden;
                TChir.Visibility = Visibility.Hidden;
                TChir1.Visibility = Visibility.Hidden;
                BChir1.Visibility = Visibility.Hidden;
                if (tbl.TableType == "Hut")
                {
                    hut.Visibility = Visibility.Visible;
                }
                else
                {
                    majlis.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // A count of 1 hides the bottom chair; other counts of 2 or less keep the default
                // layout.
                if (tbl.chir == 1)
                {
                    BChir.Visibility = Visibility.Hidden;
                }
                else if (tbl.chir > 2)
                {
                    // Integer halving sets how many extra top and bottom chair pairs are added.
                    // For chir 5, t is 2: i=1 places cards at left 131 with width 115, and i=2
                    // places them at left 262 with width 250. The last pass leaves the width at
                    // t*135-20.
                    int t = tbl.chir / 2;
                    for (int i = 1; i <= t; i++)
                    {
                        this.Width = (i * 135) - 20;
                        Card card = new Card();
                        // Top offset 113 puts this card along the bottom edge, and card1's offset
                        // of 6 puts it along the top.
                        card.Margin = new Thickness(i * 131, 113, 0, 0);
                        card.VerticalAlignment = VerticalAlignment.Top;
                        card.HorizontalAlignment = HorizontalAlignment.Left;
                        card.Height = 22;
                        card.Width = 74;
                        card.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF292B33");
                        Card card1 = new Card();
                        card1.Margin = new Thickness(i * 131, 6, 0, 0);
                        card1.VerticalAlignment = VerticalAlignment.Top;
                        card1.HorizontalAlignment = HorizontalAlignment.Left;
                        card1.Height = 22;
                        card1.Width = 74;
                        card1.Background = (SolidColorBrush)new BrushConverter().ConvertFrom("#FF292B33");
                        Maingrid.Children.Add(card);
                        Maingrid.Children.Add(card1);
                    }
                }

            }
        }
        private void mainbtn_Copy14_Click_1(object sender, RoutedEventArgs e)
        {
            // In edit mode the click is ignored. Otherwise the table data, not the button, is the
            // sender passed to tbladd, and the border turns red only if something is listening.
            if (!editbtnx)
            {
                Button button = sender as Button;
                OrderTable data = this.DataContext as OrderTable;
                if (tbladd != null)
                {
                    tbladd(data, e);
                    button.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Red);
                }
            }
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            if (tbladdx != null)
            {
                // Switches to editing: the edit and delete buttons hide while gridx and the save
                // button appear.
                tbladdx(this, EventArgs.Empty);
                editbtn.Visibility = Visibility.Hidden;
                deletebtn.Visibility = Visibility.Hidden;
                gridx.Visibility = Visibility.Visible;
                savebtn.Visibility = Visibility.Visible;
            }
        }

        private void savebtn_Click(object sender, RoutedEventArgs e)
        {
            if (tblSavex != null)
            {
                tblSavex(this, EventArgs.Empty);
                // Saving reverses the edit layout and brings back the edit and delete buttons.
                deletebtn.Visibility = Visibility.Visible;
                editbtn.Visibility = Visibility.Visible;
                gridx.Visibility = Visibility.Hidden;
                savebtn.Visibility = Visibility.Hidden;
            }
        }

        private void deletebtn_Click(object sender, RoutedEventArgs e)
        {
            if (tblDeletex != null)
            {
                // After deletion the edit button returns and the edit grid and save button hide;
                // the delete button's visibility is left as it was.
                tblDeletex(this, EventArgs.Empty);
                editbtn.Visibility = Visibility.Visible;
                gridx.Visibility = Visibility.Hidden;
                savebtn.Visibility = Visibility.Hidden;
            }
        }
    }
}
