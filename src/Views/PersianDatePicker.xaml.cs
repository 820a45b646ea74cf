using System;
using System.Globalization;
using System.Windows.Controls;
using CalnoLor.Native.Services;

namespace CalnoLor.Native.Views;

/// <summary>
/// A date box that shows and takes the date in the Persian calendar (yyyy/MM/dd) while
/// SelectedDate stays a Gregorian DateTime. An empty or invalid entry gives null.
/// </summary>
public partial class PersianDatePicker : UserControl
{
    private static readonly PersianCalendar Pc = new();
    private DateTime? _selectedDate;
    private bool _settingText;

    public PersianDatePicker()
    {
        InitializeComponent();
    }

    /// <summary>
    /// A value set in code is shown at once and keeps its time of day; a date the user types is
    /// that day at midnight.
    /// </summary>
    public DateTime? SelectedDate
    {
        get => _selectedDate;
        set
        {
            _selectedDate = value;
            _settingText = true;
            DateBox.Text = value.HasValue ? PersianDate.Format(value.Value) : "";
            _settingText = false;
        }
    }

    private void DateBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (_settingText) return;
        _selectedDate = Parse(DateBox.Text);
    }

    private static DateTime? Parse(string text)
    {
        var parts = NormalizeDigits(text.Trim()).Split('/', '-', '.');
        if (parts.Length != 3 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int year) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int month) ||
            !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int day))
            return null;
        try
        {
            return Pc.ToDateTime(year, month, day, 0, 0, 0, 0);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Maps Persian (U+06F0–U+06F9) and Arabic-Indic (U+0660–U+0669) digits to ASCII.
    /// </summary>
    private static string NormalizeDigits(string text)
    {
        var chars = text.ToCharArray();
        for (int i = 0; i < chars.Length; i++)
        {
            char c = chars[i];
            if (c >= '\u06F0' && c <= '\u06F9') chars[i] = (char)('0' + (c - '\u06F0'));
            else if (c >= '\u0660' && c <= '\u0669') chars[i] = (char)('0' + (c - '\u0660'));
        }
        return new string(chars);
    }
}
