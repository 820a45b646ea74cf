using System;
using System.Globalization;

namespace CalnoLor.Native.Services;

/// <summary>
/// Converts Gregorian/UTC dates (as stored by the server) to Shamsi (Solar Hijri)
/// display strings.
/// </summary>
public static class PersianDate
{
    private static readonly PersianCalendar Pc = new();

    /// <summary>
    /// Formats a (already local-offset) DateTime as yyyy/MM/dd[ HH:mm] in the Persian calendar.
    /// </summary>
    public static string Format(DateTime dt, bool withTime = false)
    {
        // Pc converts the Gregorian date to Persian year, month and day, for example 2024-03-20
        // becomes 1403/01/01.
        string date = $"{Pc.GetYear(dt):0000}/{Pc.GetMonth(dt):00}/{Pc.GetDayOfMonth(dt):00}";
        return withTime ? $"{date} {dt.ToString("HH:mm", CultureInfo.InvariantCulture)}" : date;
    }

    /// <summary>
    /// Parses a server date string (typically ISO 8601 / UTC) and formats it in Shamsi.
    /// Returns the input unchanged if it can't be parsed — never throws.
    /// </summary>
    public static string FromString(string value, bool withTime = false)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        string raw = value.Trim();
        // AssumeLocal treats strings without an offset as local time, while strings with Z or an
        // offset are converted to local time below.
        if (!DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out DateTimeOffset dto))
        {
            return raw;
        }

        DateTime local = dto.LocalDateTime;
        // A value that is already Shamsi parses to a year before 1700 — keep it as it is.
        if (local.Year < 1700)
        {
            return raw;
        }

        // The time is shown only when the string is longer than a bare yyyy-MM-dd (10 characters),
        // so date-only input never gets a fake 00:00.
        return Format(local, withTime && raw.Length > 10);
    }
}
