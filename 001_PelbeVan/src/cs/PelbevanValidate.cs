using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PelbeVan.cs
{
    /// <summary>
    /// Input checks for entry forms. The Is... text checks return true for text to block, so a
    /// PreviewTextInput handler can assign the result to e.Handled.
    /// </summary>
    public static class PelbevanValidate
    {
        static readonly Regex NotNumber = new("[^0-9]+", RegexOptions.Compiled);
        static readonly Regex NotPhone = new("[^0-9+]+", RegexOptions.Compiled);
        static readonly Regex NotDate = new("[^0-9/.-]+", RegexOptions.Compiled);

        /// <summary>True when the text holds anything but digits.</summary>
        public static bool IsTextNumber(string text) => NotNumber.IsMatch(text ?? "");

        /// <summary>True when the text holds anything but digits and '+'.</summary>
        public static bool IsTextPhoneNumber(string text) => NotPhone.IsMatch(text ?? "");

        /// <summary>True when the text holds anything but digits and the separators / . -.</summary>
        public static bool IsTextDate(string text) => NotDate.IsMatch(text ?? "");

        /// <summary>True when the text box has reached max characters, so more input is blocked.</summary>
        public static bool MaxLengthofTextBox(int max, object sender)
            => sender is TextBox box && box.Text.Length >= max;

        /// <summary>Enter moves the focus to the next control.</summary>
        public static void MoveToNext(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || sender is not UIElement element)
                return;
            e.Handled = true;
            element.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
        }

        /// <summary>Blocks the paste command of the control.</summary>
        public static void Nopastehere(ExecutedRoutedEventArgs e) => e.Handled = true;

        /// <summary>True for a well-formed e-mail address.</summary>
        public static bool EmailValidation(string email)
            => !string.IsNullOrWhiteSpace(email)
               && System.Net.Mail.MailAddress.TryCreate(email.Trim(), out var address)
               && address.Address == email.Trim()
               && address.Host.Contains('.');

        /// <summary>True when the text reads as a date in the current culture.</summary>
        public static bool Checkdateformat(string text) => DateTime.TryParse(text, out _);
    }
}
