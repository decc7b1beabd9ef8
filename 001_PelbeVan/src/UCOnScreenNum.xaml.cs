/*
 * An on-screen number pad that types into a TextBox passed in at construction: digit buttons
 * insert their caption at the caret, back deletes the character before the caret, and another
 * button hides the pad.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace PelbeVan
{
    /// <summary>
    /// Interaction logic for UCOnScreenNum.xaml
    /// </summary>
    public partial class UCOnScreenNum : UserControl
    {
        private readonly TextBox textbox;
        public UCOnScreenNum(TextBox txt)
        {
            InitializeComponent();
            textbox = txt;
        }

        private void btn_Press(object sender, RoutedEventArgs e)
        {
            var clkBtn = sender as Button;
            int cpos = textbox.SelectionStart;
            textbox.Text = textbox.Text.Insert(textbox.SelectionStart, clkBtn.Content?.ToString() ?? "");
            // The caret moves past the inserted text, e.g. text "12", caret 1, pressing "5" gives
            // "152" and caret 1+1=2, plus the count of any leading whitespace in the new text.
            textbox.SelectionStart = cpos + clkBtn.Content.ToString().Length + textbox.Text.TakeWhile(char.IsWhiteSpace).Count();
            textbox.Focus();
        }
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = Visibility.Collapsed;
        }

        private void btnBack_Click(object sender, RoutedEventArgs e)
        {
            int cIndex = textbox.CaretIndex;
            if (!string.IsNullOrEmpty(textbox.Text) && cIndex > 0)
            {
                textbox.Text = textbox.Text.Remove(textbox.CaretIndex - 1, 1);
                textbox.SelectionStart = cIndex - 1;
            }
            textbox.Focus();
        }
    }
}
