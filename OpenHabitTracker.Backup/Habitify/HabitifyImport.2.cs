using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.Backup.Habitify;

/// <summary>
/// Imports a <c>.sqlite</c> export produced by the Habitify app.
/// </summary>
/// <param name="loc">Localizer for the names given to the categories the import creates.</param>
public class HabitifyImport(IStringLocalizer loc)
{
    // Habitify tracks these natively; everything else is a user-named goal unit.
    private static readonly Dictionary<string, (double Factor, string Display)> _units =
        new()
        {
            ["m"]   = (1, "m"),
            ["kM"]  = (1_000, "km"),
            ["mi"]  = (1_609.344, "mi"),
            ["ft"]  = (0.3048, "ft"),
            ["g"]   = (1, "g"),
            ["kg"]  = (1_000, "kg"),
            ["lb"]  = (453.59237, "lb"),
            ["mL"]  = (1, "mL"),
            ["L"]   = (1_000, "L"),
            ["sec"] = (1, "sec"),
            ["min"] = (60, "min"),
            ["hr"]  = (3_600, "hr"),
        };

    // A non-quantity goal (count target 1, no unit) means a plain check.
    private const string Repetitions = "rep";

    /// <summary>
    /// Opens the given <c>.sqlite</c> stream into a temporary database and turns it into
    /// categories with their completions and targets.
    /// </summary>
    public async Task<ImportedData> ReadDataFile(Stream stream)
    {
        // The temporary database lives until the method returns, so every reader below must finish
        // before it is disposed.
        using var file = await TemporaryDatabase.Open(stream);
        var connection = file.Connection;

        var goals = ReadGoals(connection);
        var logs = ReadLogs(connection);
        // Every imported habit shares this one creation and update time.
        var now = DateTime.Now;
        var active = new CategoryModel();
        CategoryModel? archived = null;

        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT id, root_data, start_date
            FROM habits ORDER BY created_at
            """;

        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var habitId = reader.GetString(0);
            // The parsed document is disposed on each row, so the JsonElement must not outlive
            // this iteration.
            using var document = JsonDocument.Parse(reader.GetString(1));
            var json = document.RootElement;
            // A habit with no goal row counts as target 1 in repetitions, which makes it a plain
            // check.
            var (target, goalUnit) = goals.GetValueOrDefault(habitId, (1, Repetitions));
            // Either a named unit or a target above 1 makes the habit a quantity; a "rep" goal of
            // 3 is a quantity, while a "rep" goal of 1 is binary.
            var isQuantity = goalUnit != Repetitions || target > 1;

            var (count, interval, period) = Frequency(String(json, "regularly"));
            var name = (String(json, "name") ?? string.Empty).Trim();
            var habit = new HabitModel
            {
                Title = isQuantity && goalUnit != Repetitions
                    ? $"{name} ({(_units.TryGetValue(goalUnit, out var unit) ? unit.Display : goalUnit)})"
                    : name,
                RepeatCount = count,
                RepeatInterval = interval,
                RepeatPeriod = period,
                DisplayMetric = isQuantity ? DisplayMetric.TotalCompletions : DisplayMetric.Binary,
                TargetQuantity = isQuantity ? target : 1,
                StartAt = reader.IsDBNull(2)
                    || !DateTime.TryParseExact(reader.GetString(2), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var startAt)
                    ? null : startAt,
                CreatedAt = now,
                UpdatedAt = now,
            };

            if (NearestColor.TryParseHex(String(json, "accentColor"), out var color))
                habit.Color = color;

            // Indexing the lookup gives an empty sequence for a habit with no logs, so TimesDone
            // is then empty rather than failing. Logs of zero or less are dropped. Quantities are
            // converted to the goal's unit, so 2 logged in "kM" against a goal in "m" becomes
            // 2000.
            habit.TimesDone = [..
                from log in logs[habitId]
                where log.Quantity > 0
                select Completion(log.Day, isQuantity ? Convert(
                    log.Quantity, log.Unit, goalUnit) : 1)
                into x
                orderby x.StartedAt
                select x];
            // TimesDone is sorted by time, so its last entry is the latest completion; with no
            // completions this stays null.
            habit.LastTimeDoneAt = habit.TimesDone.LastOrDefault()?.CompletedAt;

            if (json.TryGetProperty("isArchived", out var archivedElement)
                && archivedElement.ValueKind == JsonValueKind.True)
            {
                // The archived category is created only when the first archived habit appears, so
                // an export with none yields a single category.
                archived ??= new CategoryModel { Title = loc["Archived"] };
                archived.Habits.Add(habit);
            }
            else
            {
                active.Habits.Add(habit);
            }
        }

        // The active category always comes first, even when it is empty.
        List<CategoryModel> categories = archived is null ? [active] : [active, archived];
        // Completions are matched by day, because every imported completion is pinned to noon of
        // its day. The archived category is imported hidden.
        var options = new MergeOptions
        {
            MatchCompletionsByDay = true,
            HiddenCategories = archived is null ? [] : [archived],
        };

        return new ImportedData(categories, options);
    }

    /// <summary>
    /// Reads each habit's target, in the unit it is counted in.
    /// </summary>
    private static Dictionary<string, (double Target, string Unit)> ReadGoals(
        SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT habit_id, value, unit_symbol FROM habit_goals ORDER BY created_at
            """;

        using var reader = command.ExecuteReader();
        // Rows arrive oldest first and each overwrites the last for its habit, so the newest goal
        // wins.
        var goals = new Dictionary<string, (double, string)>();
        while (reader.Read())
            goals[reader.GetString(0)] = (
                reader.GetDouble(1),
                reader.IsDBNull(2) ? Repetitions : reader.GetString(2));

        return goals;
    }

    /// <summary>
    /// Reads each habit's logged days, in the unit each was recorded in.
    /// </summary>
    private static ILookup<string, (DateTime Day, double Quantity, string Unit)> ReadLogs(
        SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT habit_id, start_day, value, unit_symbol
            FROM habit_logs WHERE start_day IS NOT NULL
            """;

        using var reader = command.ExecuteReader();
        var logs = new List<(string, DateTime, double, string)>();
        // Rows whose day is not in yyyy-MM-dd form are skipped. A null value counts as 1, and a
        // null unit counts as repetitions.
        while (reader.Read())
            if (DateTime.TryParseExact(reader.GetString(1), "yyyy-MM-dd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                logs.Add((
                    reader.GetString(0),
                    day,
                    reader.IsDBNull(2) ? 1 : reader.GetDouble(2),
                    reader.IsDBNull(3) ? Repetitions : reader.GetString(3)));

        // Grouped by habit id, keeping each habit's logs in row order.
        return logs.ToLookup(x => x.Item1, x => (x.Item2, x.Item3, x.Item4));
    }

    /// <summary>
    /// Converts a value between two units, or returns it unchanged when either is not a known
    /// physical unit (the imported unit names are user-defined and not interconvertible).
    /// </summary>
    private static double Convert(double value, string fromUnit, string toUnit) =>
        fromUnit == toUnit
        || !_units.TryGetValue(fromUnit, out var from)
        || !_units.TryGetValue(toUnit, out var to)
            ? value
            : value * from.Factor / to.Factor;

    /// <summary>
    /// Turns a habit's schedule into a repeat rule. <c>daily</c> is every day; <c>weekDays-…</c>
    /// is that many times a week; <c>dayInterval-n</c> is every n days.
    /// </summary>
    private static (int Count, int Interval, Period Period) Frequency(string? regularly)
    {
        // The count is the number of comma-separated entries after the prefix, at least 1; three
        // entries means three times a week.
        if (regularly?.StartsWith("weekDays-") == true)
            return (Math.Max(1, regularly["weekDays-".Length..].Split(',',
                StringSplitOptions.RemoveEmptyEntries).Length), 1, Period.Week);

        // An interval of zero or less becomes 1, and one that cannot be parsed falls through to
        // daily.
        if (regularly?.StartsWith("dayInterval-") == true
            && int.TryParse(regularly.AsSpan("dayInterval-".Length), out var interval))
            return (1, Math.Max(1, interval), Period.Day);

        // A null schedule, "daily", or any unrecognised value means once every day.
        return (1, 1, Period.Day);
    }

    // Noon, so timezone jitter cannot move it off its calendar day.
    private static TimeModel Completion(DateTime day, double quantity) =>
        new()
        {
            StartedAt = day.Date.AddHours(12),
            CompletedAt = day.Date.AddHours(12),
            Quantity = quantity,
        };

    /// <summary>
    /// The string at <paramref name="name"/> in a habit's <c>root_data</c>, or null when the
    /// property is missing or not a string.
    /// </summary>
    private static string? String(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
