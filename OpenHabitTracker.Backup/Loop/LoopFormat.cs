using OpenHabitTracker.Data;

namespace OpenHabitTracker.Backup.Loop;

/// <summary>
/// The conversions shared by every import of a Loop backup, whether read from the CSV export or
/// from the database.
/// </summary>
internal static class LoopFormat
{
    /// <summary>
    /// Loop stores numerical values in thousandths: 1500 means 1.5.
    /// </summary>
    public const double NumericalScale = 1000;

    /// <summary>
    /// Colours stored as values 0 to 19 are indices into Loop's own palette.
    /// Anything else is a full RGB value.
    /// </summary>
    private static readonly int[] _palette =
    {
        0xD32F2F, 0xE64A19, 0xF57C00, 0xFF8F00, 0xF9A825, 0xAFB42B, 0x7CB342, 0x388E3C,
        0x00897B, 0x00ACC1, 0x039BE5, 0x1976D2, 0x303F9F, 0x5E35B1, 0x8E24AA, 0xD81B60,
        0x5D4037, 0x424242, 0x757575, 0x9E9E9E
    };

    /// <summary>
    /// The index must lie within the palette; check it with IsPaletteIndex first.
    /// </summary>
    public static string ColorOfPaletteIndex(int index) => NearestColor.OfRgb(_palette[index]);

    public static bool IsPaletteIndex(long value) => value >= 0 && value < _palette.Length;

    /// <summary>
    /// Loop keeps the repetition goal as times over days. Seven days make a week, thirty or
    /// thirty-one a month; any other number of days stays in days.
    /// </summary>
    public static (int Count, int Interval, Period Period) Frequency(long times, long days)
    {
        // A times value of zero or less becomes 1, so every goal repeats at least once.
        var count = (int)Math.Max(1, times);

        // For example, 3 over 7 becomes three times a week, and 2 over 5 becomes twice every 5
        // days.
        return days switch
        {
            7 => (count, 1, Period.Weeks),
            30 or 31 => (count, 1, Period.Months),
            _ => (count, (int)Math.Max(1, days), Period.Days)
        };
    }

    /// <summary>
    /// A day is remembered at noon, the one time of day it certainly had.
    /// </summary>
    public static DateTime Midday(DateTime day)
    {
        // The time of day is dropped and the kind made Unspecified, so no later time-zone
        // conversion moves the day.
        return new DateTime(day.Year, day.Month, day.Day, 12, 0, 0, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// A measurable habit states its unit in the title.
    /// </summary>
    public static string Title(string name, string unit)
    {
        // For example, "Run" with unit "km" becomes "Run (km)".
        return unit.Length > 0 ? $"{name} ({unit})" : name;
    }
}
