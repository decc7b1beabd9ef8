/*
 * Once the control loads, it steps a slider through its items every five seconds and wraps back to
 * the first item after the last. A nested view model that raises property-change notifications and
 * has an empty Dispose is created for each control and used as its data context.
 */
using MaterialDesignThemes.Wpf.Transitions;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using PelbeVan.cs;

namespace PelbeVan.UI.Utilities
{
    public partial class UCBookingSlider: UserControl
    {
        public class BookingSliderVM: IDisposable, System.ComponentModel.INotifyPropertyChanged
        {
            public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

            protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
            {
                PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }

            public void Dispose()
            {
            }
        }

        public BookingSliderVM _vm = new BookingSliderVM();
        public UCBookingSlider()
        {
            InitializeComponent();
            DataContext = _vm;
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            StartAnimation();
        }

        int selectedSlide = 0;
            /// <summary>
            /// Loops forever on the UI thread and awaits between steps, so the interface stays
            /// responsive. Each call starts its own loop sharing selectedSlide.
            /// </summary>
            public async void StartAnimation()
            {
            
            while (true)
            {
                
                sliderOffer.SelectedIndex = selectedSlide;
                await Task.Delay(5000);
                // Tests the control's current index rather than selectedSlide. For example, with 3
                // items, index 2 is the last one, so the next slide shown is 0.
                if (sliderOffer.SelectedIndex < sliderOffer.Items.Count - 1)
                {
                    selectedSlide= selectedSlide+1;
                }
                else
                {
                    selectedSlide = 0;
                }
            }

            }
    }
}
