/*
 * Imports a Loop SQLite backup. The stream is opened as a temporary database, and its column lists
 * decide which queries run. A first query builds one HabitModel per Habits row in position order.
 * Each habit goes to the top-level or a lazily created archived category and is indexed by id in
 * byId. A second query walks Repetitions in timestamp order, and each accepted row becomes a
 * completion of the habit found through byId. The result lists the top-level category first, then
 * the archived one, with the same day-matching merge options as the CSV import.
 */
using Microsoft.Data.Sqlite;
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using Microsoft.Extensions.Localization;

namespace OpenHabitTracker.Backup.Loop;

public class LoopImport
{
    /// <summary>
    /// Markers in Repetitions.value: 2 is a manual check and 3 a skip; for measurable habits the
    /// same column instead holds a quantity in thousandths.
    /// </summary>
    private const long YesManual = 2;
    private const long Skip = 3;

    private readonly IStringLocalizer _loc;

    public LoopImport(IStringLocalizer loc)
    {
        _loc = loc;
    }

    public async Task<ImportedData> ReadDataFile(Stream stream)
    {
        // The temporary database is disposed when the method returns.
        using var database = await TemporaryDatabase.Open(stream);
        var connection = database.Connection;

        // Loop did not always have measurable habits, so the column is optional.
        var hasType = database.Columns("Habits").Contains("type");
        var hasValue = database.Columns("Repetitions").Contains("value");
        var now = DateTime.Now;

        var topLevel = new CategoryModel();
        CategoryModel? archived = null;
        // Links each Habits id to its model and whether it is measurable, so the repetition pass
        // can route rows and read their values correctly.
        var byId = new Dictionary<long, (HabitModel Habit, bool Measurable)>();

        using (var command = connection.CreateCommand())
        {
            // The ordinals read below follow this select list; ordinals 6 to 8 are only read when
            // hasType is true.
            command.CommandText = hasType
                ? "SELECT id, name, color, archived, freq_num, freq_den, type, target_value, unit FROM Habits ORDER BY position"
                : "SELECT id, name, color, archived, freq_num, freq_den FROM Habits ORDER BY position";

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                var name = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
                // A habit is measurable only when type is present, not NULL and equal to 1.
                var measurable = hasType && !reader.IsDBNull(6) && reader.GetInt64(6) == 1;
                var unit = measurable && !reader.IsDBNull(8) ? reader.GetString(8).Trim() : string.Empty;

                var (repeatCount, repeatInterval, repeatPeriod) =
                    LoopFormat.Frequency(GetInt64(reader, 4, 1), GetInt64(reader, 5, 1));

                var habit = new HabitModel
                {
                    Title = LoopFormat.Title(name, unit),
                    Color = Color(GetInt64(reader, 2, 0)),
                    RepeatCount = repeatCount,
                    RepeatInterval = repeatInterval,
                    RepeatPeriod = repeatPeriod,
                    DisplayMetric = measurable ? DisplayMetric.Quantity : DisplayMetric.ToDo,
                    TargetQuantity = measurable ? reader.GetDouble(7) : 1,
                    TimesDone = new List<TimeModel>(),
                    CreatedAt = now,
                    UpdatedAt = now
                };

                // Any nonzero archived value counts as archived; NULL counts as not archived.
                if (GetInt64(reader, 3, 0) != 0)
                {
                    archived ??= new CategoryModel { Title = _loc["Archived"] };
                    archived.Habits.Add(habit);
                }
                else
                {
                    topLevel.Habits.Add(habit);
                }

                byId[reader.GetInt64(0)] = (habit, measurable);
            }
        }

        // Older databases have no value column; every repetition there counts as a manual check.
        using (var command = connection.CreateCommand())
        {
            // Ordering by timestamp keeps each habit's TimesDone ascending and leaves
            // LastTimeDoneAt at its latest accepted repetition.
            command.CommandText = hasValue
                ? "SELECT habit, timestamp, value FROM Repetitions ORDER BY timestamp"
                : "SELECT habit, timestamp FROM Repetitions ORDER BY timestamp";

            using var reader = command.ExecuteReader();

            while (reader.Read())
            {
                // Repetitions with a NULL or unknown habit id are dropped.
                if (reader.IsDBNull(0) || !byId.TryGetValue(reader.GetInt64(0), out var target))
                {
                    continue;
                }

                // A NULL value is treated as a manual check.
                var marker = hasValue
                    ? GetInt64(reader, 2, YesManual)
                    : YesManual;

                double quantity;

                // Value 3 is always read as a skip here, never as 0.003; otherwise a stored 1500
                // becomes 1.5.
                if (target.Measurable)
                {
                    // Skips and empty values are not completions.
                    if (marker == Skip || marker <= 0)
                    {
                        continue;
                    }

                    quantity = marker / LoopFormat.NumericalScale;
                }
                else
                {
                    // Only manual checks count.
                    if (marker != YesManual)
                    {
                        continue;
                    }

                    quantity = 1;
                }

                // The date of the timestamp is what matters; the time of day becomes midday.
                var moment = LoopFormat.Midday(
                    DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(1)).UtcDateTime);

                // The date is taken in UTC: a timestamp of 86400000 ms is 1970-01-02 00:00 UTC and
                // is stored as 1970-01-02 12:00.
                target.Habit.TimesDone.Add(new TimeModel
                {
                    StartedAt = moment,
                    CompletedAt = moment,
                    Quantity = quantity
                });

                target.Habit.LastTimeDoneAt = moment;
            }
        }

        // Top level always comes first, and the archived category is added only if some habit was
        // archived.
        var categories = new List<CategoryModel>(1) { topLevel };

        if (archived is not null)
        {
            categories.Add(archived);
        }

        // Loop backups are re-imported constantly: a completion already written there
        // must not end up twice once it is restored beside the previous import.
        var options = new MergeOptions
        {
            MatchCompletionsByDay = true,
            HiddenCategories = archived is not null
                ? new[] { archived }
                : Array.Empty<CategoryModel>()
        };

        return new ImportedData(categories, options);
    }

    private static long GetInt64(SqliteDataReader reader, int ordinal, long fallback)
    {
        // NULL columns yield the fallback, so missing frequencies become 1 and a missing colour or
        // archived flag becomes 0.
        return reader.IsDBNull(ordinal) ? fallback : reader.GetInt64(ordinal);
    }

    private static string Color(long stored)
    {
        // Values 0 to 19 pick a palette entry, so a NULL colour read as 0 takes the first entry.
        // Anything else keeps only its low 24 bits, so an ARGB value such as 0xFF1976D2 is read as
        // 0x1976D2.
        return LoopFormat.IsPaletteIndex(stored)
            ? LoopFormat.ColorOfPaletteIndex((int)stored)
            : NearestColor.OfRgb((int)(stored & 0xFFFFFF));
    }
}
