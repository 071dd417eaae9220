using System.Globalization;

namespace OpenHabitTracker.Blazor.Components;

/// <summary>
/// Formats numbers for use in inline CSS inside Blazor markup.
/// </summary>
internal static class ChartCss
{
    /// <summary>
    /// Formats a fraction (0 to 1) as a percentage with an invariant decimal separator and at most two
    /// decimals, e. g. 0.375 becomes "37.5".
    /// </summary>
    internal static string Pct(double fraction)
        => (Math.Clamp(fraction, 0, 1) * 100).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Formats a pixel amount with an invariant decimal separator, e. g. for "width:6px".
    /// </summary>
    internal static string Px(double pixels)
        => Math.Max(0, pixels).ToString("0.##", CultureInfo.InvariantCulture);
}
