/*
 * The formats a file can be detected as; Unknown when none fits.
 */
namespace OpenHabitTracker.Backup;

public enum ImportFormat
{
    Unknown,
    Json,
    Tsv,
    Yaml,
    Markdown,
    GoogleKeep,
    LoopHabitTrackerDatabase,
    LoopHabitTrackerBackupZip,
    HabitNow,
    Habitica,
    HabitifyDatabase
}
