/*
 * Converts a color, given as an int or a "#rrggbb" string, to a class name by picking the anchor
 * whose RGB value has the smallest squared distance to it.
 */
namespace OpenHabitTracker.Backup;

using System.Globalization;

/// <summary>Maps arbitrary colors to the nearest palette color class by RGB distance.</summary>
internal static class NearestColor
{
    private static readonly (int Rgb, string Color)[] _anchors =
    [
        (0xd32f2f, "bg-danger-subtle"), (0xe64a19, "bg-warning-subtle"), (0xf57c00, "bg-warning-subtle"),
        (0xff8f00, "bg-warning-subtle"), (0xf9a825, "bg-warning-subtle"), (0xafb42b, "bg-success-subtle"),
        (0x7cb342, "bg-success-subtle"), (0x388e3c, "bg-success-subtle"), (0x00897b, "bg-info-subtle"),
        (0x00acc1, "bg-info-subtle"), (0x039be5, "bg-info-subtle"), (0x1976d2, "bg-primary-subtle"),
        (0x303f9f, "bg-primary-subtle"), (0x5e35b1, "bg-primary-subtle"), (0x8e24aa, "bg-primary-subtle"),
        (0xd81b60, "bg-danger-subtle"), (0x5d4037, "bg-dark-subtle"), (0x424242, "bg-dark-subtle"),
        (0x757575, "bg-secondary-subtle"), (0x9e9e9e, "bg-secondary-subtle")
    ];

    /// <summary>
    /// The mask keeps only the low 24 bits, so an alpha byte in ARGB input does not affect the
    /// match.
    /// </summary>
    public static string OfRgb(int rgb) =>
        _anchors.MinBy(x => Distance(x.Rgb, rgb & 0xffffff)).Color;

    public static bool TryParseHex(string value, out string color)
    {
        // Accepts only seven-character strings starting with '#' whose remainder parses as hex; on
        // failure color is set to an empty string.
        if (value is { Length: 7 } && value[0] == '#' &&
            int.TryParse(value.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb))
        {
            color = OfRgb(rgb);
            return true;
        }

        color = string.Empty;
        return false;
    }

    private static int Distance(int a, int b)
    {
        var dr = ((a >> 16) & 0xff) - ((b >> 16) & 0xff);
        var dg = ((a >> 8) & 0xff) - ((b >> 8) & 0xff);
        var db = (a & 0xff) - (b & 0xff);
        // The square root is skipped because only the ordering matters. Example: 0x102030 against
        // 0x000000 gives 16²+32²+48² = 256+1024+2304 = 3584.
        return (dr * dr) + (dg * dg) + (db * db);
    }
}
