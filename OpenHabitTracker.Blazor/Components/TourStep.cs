namespace OpenHabitTracker.Blazor.Components;

/// <summary>
/// A step of a tour.
/// </summary>
public class TourStep
{
    /// <summary>
    /// Whether this step is shown.
    /// </summary>
    public Func<bool> Show { get; set; } = () => true;

    /// <summary>
    /// The text of this step.
    /// </summary>
    public required string Text { get; set; }
}
