/*
 * Holds a parsed import between parsing and the user's decision: format, file name, categories,
 * optional settings, two sets of counts and merge options, with required members set in the
 * initializer and Options defaulting to a new MergeOptions.
 */
namespace OpenHabitTracker.Backup;

using OpenHabitTracker.App;
using OpenHabitTracker.Data.Models;

/// <summary>Parsed import awaiting user review.</summary>
public class PendingImport
{
    public required ImportFormat Format { get; init; }

    public required string Filename { get; init; }

    public required List<CategoryModel> Categories { get; init; }

    public SettingsModel? Settings { get; init; }

    public required ImportCounts Found { get; init; }

    public required ImportCounts New { get; init; }

    public MergeOptions Options { get; init; } = new MergeOptions();
}
