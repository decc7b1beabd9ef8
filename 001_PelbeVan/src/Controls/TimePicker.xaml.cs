/*
 * A time-of-day input that keeps a nullable DateTime Value in sync with a text box, an AM/PM
 * toggle and a popup of hour and minute lists. Changes to Value, Is12Hour or ShowSeconds rewrite
 * the text through SyncSegmentsFromValue, while typing, Enter, losing focus, the toggle and list
 * selections write Value back. The _isUpdatingFromValue flag marks writes the control makes
 * itself, so the handlers triggered by those writes skip them. While the popup is open, the host
 * window's mouse-down and deactivation events are hooked so the popup can close on outside clicks,
 * and they are unhooked on close or unload.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PelbeVan.Controls;

public partial class TimePicker : UserControl
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(DateTime?), typeof(TimePicker), new PropertyMetadata(null, OnValueChanged));

    public static readonly DependencyProperty Is12HourProperty =
        DependencyProperty.Register(nameof(Is12Hour), typeof(bool), typeof(TimePicker), new PropertyMetadata(true, (d, e) => ((TimePicker)d).SyncSegmentsFromValue()));

    public static readonly DependencyProperty PlaceholderTextProperty =
        DependencyProperty.Register(nameof(PlaceholderText), typeof(string), typeof(TimePicker), new PropertyMetadata(""));

    public static readonly DependencyProperty ShowSecondsProperty =
        DependencyProperty.Register(nameof(ShowSeconds), typeof(bool), typeof(TimePicker), new PropertyMetadata(false, (d, e) => ((TimePicker)d).SyncSegmentsFromValue()));

    public static readonly DependencyProperty SecondIntervalProperty =
        DependencyProperty.Register(nameof(SecondInterval), typeof(int), typeof(TimePicker), new PropertyMetadata(1));

    public static readonly DependencyProperty MinuteIntervalProperty =
        DependencyProperty.Register(nameof(MinuteInterval), typeof(int), typeof(TimePicker), new PropertyMetadata(1));

    /// <summary>
    /// Re-entrancy guard, true while the control itself writes the text, Value or list selections.
    /// </summary>
    private bool _isUpdatingFromValue;
    /// <summary>
    /// Meridiem taken from the last sync, used to turn a 12-hour list choice into a 24-hour value.
    /// </summary>
    private bool _isPm;
    private bool _isInitialized;
    private Window? _hookedWindow;
    /// <summary>
    /// Time the popup last closed, read by Input_GotFocus to avoid reopening it at once.
    /// </summary>
    private DateTime _popupClosedAtUtc;
    /// <summary>
    /// Text shown for a null Value (the current clock time), so committing it unchanged can be told
    /// apart from a real entry.
    /// </summary>
    private string? _defaultText;

    public TimePicker()
    {
        InitializeComponent();
        Loaded += TimePicker_Loaded;
        // Closes the popup and detaches the window handlers so a removed control stays off the
        // window's events.
        Unloaded += (_, _) =>
        {
            if (PART_PickerPopup is not null)
            {
                PART_PickerPopup.IsOpen = false;
            }

            UnhookWindow();
        };
    }

    private void TimePicker_Loaded(object sender, RoutedEventArgs e)
    {
        // Syncs only on the first load; later reloads keep whatever text is already shown.
        if (!_isInitialized)
        {
            _isInitialized = true;
            SyncSegmentsFromValue();
        }
    }

    public DateTime? Value
    {
        get => (DateTime?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public bool Is12Hour
    {
        get => (bool)GetValue(Is12HourProperty);
        set => SetValue(Is12HourProperty, value);
    }

    public string PlaceholderText
    {
        get => (string)GetValue(PlaceholderTextProperty);
        set => SetValue(PlaceholderTextProperty, value);
    }

    public bool ShowSeconds
    {
        get => (bool)GetValue(ShowSecondsProperty);
        set => SetValue(ShowSecondsProperty, value);
    }

    public int SecondInterval
    {
        get => (int)GetValue(SecondIntervalProperty);
        set => SetValue(SecondIntervalProperty, value);
    }

    public int MinuteInterval
    {
        get => (int)GetValue(MinuteIntervalProperty);
        set => SetValue(MinuteIntervalProperty, value);
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // Skipped when the control itself is the writer, since that path already updates the text.
        if (d is TimePicker picker && !picker._isUpdatingFromValue)
        {
            picker.SyncSegmentsFromValue();
        }
    }

    public TimeSpan? SelectedTime
    {
        get => Value?.TimeOfDay;
        // Keeps the date part of the current Value, or today's date when Value is null; setting
        // null clears Value.
        set => Value = value is null
            ? null
            : new DateTime((Value ?? DateTime.Today).Year, (Value ?? DateTime.Today).Month, (Value ?? DateTime.Today).Day, value.Value.Hours, value.Value.Minutes, value.Value.Seconds);
    }

    public TimeSpan Time
    {
        // Reports midnight when no value is set.
        get => Value?.TimeOfDay ?? TimeSpan.Zero;
        set => SelectedTime = value;
    }

    private void SyncSegmentsFromValue()
    {
        // Returns until the named parts have been assigned, because property callbacks can fire
        // before the control's parts are ready.
        if (PART_Input == null)
        {
            return;
        }

        _isUpdatingFromValue = true;
        try
        {
            // A null Value shows the current clock time as a suggestion rather than blank text.
            var now = Value ?? DateTime.Now;
            int hour = now.Hour;
            int minute = now.Minute;

            _isPm = hour >= 12;

            if (Is12Hour)
            {
                // Maps 24-hour to 12-hour display, e.g. 0 -> 12 AM, 13 -> 1 PM, 9 -> 9 with no
                // leading zero ("9:05").
                int hourStr = hour % 12;
                if (hourStr == 0)
                {
                    hourStr = 12;
                }

                PART_Input.Text = $"{hourStr:D1}:{minute:D2}";
                PART_AmPmText.Text = _isPm ? "PM" : "AM";
                PART_AmPmToggle.Visibility = Visibility.Visible;
            }
            else
            {
                PART_Input.Text = $"{hour:D2}:{minute:D2}";
                PART_AmPmToggle.Visibility = Visibility.Collapsed;
            }

            // Remembered only for a null Value, so UpdateValueFromText can ignore the untouched
            // suggestion.
            _defaultText = Value is null ? PART_Input.Text : null;
        }
        finally
        {
            _isUpdatingFromValue = false;
        }
    }

    private void Input_GotFocus(object sender, RoutedEventArgs e)
    {
        // Focus often returns to the input just after the popup closes; without this 250 ms window
        // that would reopen it immediately.
        if ((DateTime.UtcNow - _popupClosedAtUtc).TotalMilliseconds < 250)
        {
            return;
        }

        // Deferred so the check runs after the focus change settles, and is skipped if a click
        // already opened the popup or focus moved on.
        Dispatcher.BeginInvoke(() =>
        {
            if (!PART_PickerPopup.IsOpen && PART_Input.IsFocused)
            {
                InitializePicker();
                PART_PickerPopup.IsOpen = true;
            }
        });
    }

    private void Input_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!PART_PickerPopup.IsOpen)
        {
            InitializePicker();
            PART_PickerPopup.IsOpen = true;
        }
    }

    private void Input_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (PART_PickerPopup.IsOpen)
        {
            // Typing digits, a separator, a space or letters (for AM/PM) closes the popup so the
            // keystrokes edit the text.
            if (e.Key is >= Key.D0 and <= Key.D9 ||
                e.Key is >= Key.NumPad0 and <= Key.NumPad9 ||
                e.Key == Key.OemSemicolon || e.Key == Key.Space ||
                (e.Key >= Key.A && e.Key <= Key.Z))
            {
                PART_PickerPopup.IsOpen = false;
            }
        }
    }

    private void Input_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_isUpdatingFromValue)
        {
            return;
        }

        // Reformats only when the first change added characters, so deleting text is never
        // rewritten.
        if (e.Changes.Count > 0 && e.Changes.First().AddedLength > 0)
        {
            _isUpdatingFromValue = true;
            try
            {
                string text = PART_Input.Text;
                if (string.IsNullOrEmpty(text))
                {
                    // Leaving through return still runs the finally block, which clears the guard.
                    return;
                }

                string digits = new string(text.Where(char.IsDigit).ToArray());
                string newText = text;

                // A single hour digit that cannot start a two-digit hour is padded, e.g. "5" ->
                // "05:" (12-hour) or "3" -> "03:" (24-hour); "1" is left alone.
                if (digits.Length == 1)
                {
                    int h = int.Parse(digits);
                    if (Is12Hour && h > 1)
                    {
                        newText = "0" + digits + ":";
                    }
                    else if (!Is12Hour && h > 2)
                    {
                        newText = "0" + digits + ":";
                    }
                }
                else if (digits.Length == 2)
                {
                    int h = int.Parse(digits);
                    // Two digits forming a valid hour get a colon ("10" -> "10:"); otherwise they
                    // are split into hour and minute, e.g. "13" in 12-hour mode -> "01:03".
                    if ((Is12Hour && h >= 1 && h <= 12) || (!Is12Hour && h >= 0 && h <= 23))
                    {
                        newText = digits + ":";
                    }
                    else
                    {
                        newText = $"0{digits[0]}:0{digits[1]}";
                    }
                }
                else if (digits.Length == 3)
                {
                    int h = int.Parse(digits.Substring(0, 2));
                    // With three digits, "123" -> "12:03" when the first two are a valid hour,
                    // otherwise "234" -> "02:34".
                    if ((Is12Hour && h >= 1 && h <= 12) || (!Is12Hour && h >= 0 && h <= 23))
                    {
                        newText = digits.Substring(0, 2) + ":0" + digits[2];
                    }
                    else
                    {
                        newText = $"0{digits[0]}:{digits.Substring(1, 2)}";
                    }
                }
                else if (digits.Length >= 4)
                {
                    // Takes the first two digits as hours and the last two as minutes, e.g. "0530"
                    // -> "05:30". With ShowSeconds and four or five digits the text is left
                    // unchanged.
                    string hh = digits.Substring(0, 2);
                    string mm = digits.Substring(digits.Length - 2, 2);
                    if (!ShowSeconds)
                    {
                        newText = hh + ":" + mm;
                    }
                    else if (digits.Length >= 6)
                    {
                        // Six or more digits become hh:mm:ss from the first two, the two before
                        // the last two, and the last two, e.g. "123045" -> "12:30:45".
                        string ss = digits.Substring(digits.Length - 2, 2);
                        string middle = digits.Substring(digits.Length - 4, 2);
                        newText = hh + ":" + middle + ":" + ss;
                    }
                }

                if (newText != text)
                {
                    PART_Input.Text = newText;
                    // Caret moves to the end so the next keystroke appends after the inserted
                    // colon.
                    PART_Input.CaretIndex = newText.Length;
                }
            }
            finally
            {
                _isUpdatingFromValue = false;
            }
        }
    }

    private void Input_LostFocus(object sender, RoutedEventArgs e)
    {
        UpdateValueFromText();
        Dispatcher.BeginInvoke(() =>
        {
            // Run at Background priority so focus has already moved; the popup stays open when
            // focus went into it, e.g. a click on the hour list.
            if (!IsKeyboardFocusWithin && !PART_PickerPopup.IsKeyboardFocusWithin)
            {
                PART_PickerPopup.IsOpen = false;
            }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void Input_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            UpdateValueFromText();
            PART_PickerPopup.IsOpen = false;
            // Clearing focus ends editing; the lost-focus commit that may follow sees the text
            // already parsed.
            Keyboard.ClearFocus();
            e.Handled = true;
        }
    }

    private void UpdateValueFromText()
    {
        if (_isUpdatingFromValue)
        {
            return;
        }

        string timeStr = PART_Input.Text;
        // Blank text, or the unchanged suggestion for a null Value, commits nothing, so merely
        // visiting the field never sets a time.
        if (string.IsNullOrWhiteSpace(timeStr) || (Value is null && timeStr == _defaultText))
        {
            return;
        }

        // In 12-hour mode the shown meridiem is appended, e.g. "5:30" with PM shown becomes "5:30
        // PM" and parses to 17:30.
        if (Is12Hour && !timeStr.ToUpper().Contains("AM") && !timeStr.ToUpper().Contains("PM"))
        {
            timeStr += " " + PART_AmPmText.Text;
        }

        string[] formats = new[] { "h:mm tt", "hh:mm tt", "H:mm", "HH:mm", "h:mm", "hh:mm", "h.mm", "hh.mm" };
        if (DateTime.TryParseExact(timeStr, formats, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime parsed))
        {
            var today = (Value ?? DateTime.Today).Date;
            // Only hour and minute are kept; seconds become 0 and the date comes from the current
            // Value, or today when it is null.
            Value = new DateTime(today.Year, today.Month, today.Day, parsed.Hour, parsed.Minute, 0);
        }
        else if (DateTime.TryParse(timeStr, CultureInfo.InvariantCulture, DateTimeStyles.NoCurrentDateDefault, out DateTime genParsed))
        {
            var today = (Value ?? DateTime.Today).Date;
            Value = new DateTime(today.Year, today.Month, today.Day, genParsed.Hour, genParsed.Minute, 0);
        }
        else
        {
            // Unparseable text is reverted to the text for the current Value.
            SyncSegmentsFromValue();
        }
    }

    private void AmPmToggle_Click(object sender, RoutedEventArgs e)
    {
        // Commits any typed text first so the flip applies to it rather than to a stale value.
        UpdateValueFromText();
        var now = Value ?? DateTime.Now;
        int hour = now.Hour;
        // Adds 12 hours modulo 24, e.g. 9 -> 21 and 21 -> 9; seconds are preserved.
        int newHour = (hour + 12) % 24;
        Value = new DateTime(now.Year, now.Month, now.Day, newHour, now.Minute, now.Second);
        SyncSegmentsFromValue();
    }

    private void InitializePicker()
    {
        // Guarded so setting the list selections below does not run Picker_SelectionChanged and
        // overwrite Value.
        _isUpdatingFromValue = true;
        try
        {
            var now = Value ?? DateTime.Now;
            int hour = now.Hour;
            if (Is12Hour)
            {
                hour = hour % 12;
                if (hour == 0)
                {
                    hour = 12;
                }
            }

            var hours = new List<int>();
            if (Is12Hour)
            {
                // Hours are listed in pairs six apart (1, 7, 2, 8, … 6, 12); 24-hour mode pairs
                // twelve apart (0, 12, 1, 13, … 11, 23).
                for (int h = 1; h <= 6; h++)
                {
                    hours.Add(h);
                    hours.Add(h + 6);
                }
            }
            else
            {
                for (int h = 0; h <= 11; h++)
                {
                    hours.Add(h);
                    hours.Add(h + 12);
                }
            }

            PART_HourList.ItemsSource = hours;
            // Selects the hour in display form, so 12-hour mode selects 1–12.
            PART_HourList.SelectedItem = hour;

            var minutes = new List<int>();
            for (int m = 0; m < 60; m++)
            {
                minutes.Add(m);
            }

            PART_MinuteList.ItemsSource = minutes;
            PART_MinuteList.SelectedItem = now.Minute;
        }
        finally
        {
            _isUpdatingFromValue = false;
        }
    }

    private void PART_PickerPopup_Opened(object sender, EventArgs e)
    {
        // Drops any earlier hook first so handlers are never attached twice.
        UnhookWindow();
        _hookedWindow = Window.GetWindow(this);
        if (_hookedWindow is not null)
        {
            _hookedWindow.PreviewMouseDown += Window_PreviewMouseDown;
            _hookedWindow.Deactivated += Window_Deactivated;
        }
    }

    private void PART_PickerPopup_Closed(object sender, EventArgs e)
    {
        _popupClosedAtUtc = DateTime.UtcNow;
        UnhookWindow();
    }

    private void UnhookWindow()
    {
        if (_hookedWindow is null)
        {
            return;
        }

        _hookedWindow.PreviewMouseDown -= Window_PreviewMouseDown;
        _hookedWindow.Deactivated -= Window_Deactivated;
        _hookedWindow = null;
    }

    private void Window_Deactivated(object? sender, EventArgs e)
    {
        if (PART_PickerPopup.IsKeyboardFocusWithin)
        {
            return;
        }

        PART_PickerPopup.IsOpen = false;
    }

    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (PART_PickerPopup.IsOpen)
        {
            var pos = e.GetPosition(this);
            // Each hit test uses the element's own coordinates, where inside means 0 to
            // ActualWidth and 0 to ActualHeight.
            bool insideControl = pos.X >= 0 && pos.X <= ActualWidth && pos.Y >= 0 && pos.Y <= ActualHeight;

            var popupPos = e.GetPosition(PART_PickerPopup.Child);
            bool insidePopup = PART_PickerPopup.Child is FrameworkElement popupChild &&
                               popupPos.X >= 0 && popupPos.X <= popupChild.ActualWidth &&
                               popupPos.Y >= 0 && popupPos.Y <= popupChild.ActualHeight;

            // Only clicks outside both the input area and the popup content close it.
            if (!insideControl && !insidePopup)
            {
                PART_PickerPopup.IsOpen = false;
            }
        }
    }

    private void Picker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isUpdatingFromValue)
        {
            return;
        }

        if (PART_HourList.SelectedItem == null || PART_MinuteList.SelectedItem == null)
        {
            return;
        }

        int hour = (int)PART_HourList.SelectedItem;
        int minute = (int)PART_MinuteList.SelectedItem;
        int realHour = hour;
        // Uses the meridiem from the last sync: PM with 3 gives 15, AM with 12 gives 0, PM with 12
        // stays 12.
        if (Is12Hour)
        {
            if (_isPm && hour < 12)
            {
                realHour = hour + 12;
            }
            else if (!_isPm && hour == 12)
            {
                realHour = 0;
            }
        }

        var today = (Value ?? DateTime.Today).Date;
        // A list choice always sets seconds to 0, then the text is rewritten to match.
        Value = new DateTime(today.Year, today.Month, today.Day, realHour, minute, 0);
        SyncSegmentsFromValue();
    }

    private void UpdateValueFromAmPm()
    {
        var now = Value ?? DateTime.Today;
        int hour = now.Hour;
        int newHour = hour;
        if (_isPm && hour < 12)
        {
            newHour = hour + 12;
        }
        else if (!_isPm && hour >= 12)
        {
            newHour = hour - 12;
        }

        Value = new DateTime(now.Year, now.Month, now.Day, newHour, now.Minute, now.Second);
    }
}
