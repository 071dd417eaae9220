/*
 * Reads a Habitify SQLite backup from a stream and turns it into habit categories ready for
 * import. ReadDataFile opens the stream as a temporary database and first loads goals, logs and,
 * when the column exists, reminder times into per-habit lookups. It then walks the habits table in
 * creation order and combines each habit's JSON root_data with those lookups. A habit's latest
 * goal decides whether it tracks a quantity or a plain sequence, and logged values are converted
 * into the goal's unit through the shared unit table. Archived habits go to a hidden category that
 * is created only when the first one appears.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.Backup.Habitify;

public class HabitifyImport(IStringLocalizer loc)
{
    public async Task<ImportedData> ReadDataFile(Stream stream)
    {
        using var temp = await TemporaryDatabase.Open(stream);
        var connection = temp.Connection;
        var goals = ReadGoals(connection);
        var logs = ReadLogs(connection);
        // Reminders are read only when the reminder table has a trigger_time column; otherwise
        // every habit is imported without a planned time.
        var reminderTimes = temp.Columns("time_trigger_habit_reminds").Contains("trigger_time")
            ? ReadReminderTimes(connection)
            : [];
        var now = DateTime.Now;

        var active = new CategoryModel();
        CategoryModel? archived = null;
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT id, root_data, start_date FROM habits ORDER BY created_at";
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var habitId = reader.GetString(0);
            using var document = JsonDocument.Parse(reader.GetString(1));
            var root = document.RootElement;
            // A habit with no goal row falls back to a goal of 1 repetition, which makes it a
            // Sequence habit.
            var (goal, goalUnit) =
                goals.GetValueOrDefault(habitId, (1, Repetitions));
            // For example, a goal of 8 in "rep" is a quantity habit titled just by its name, while
            // a goal of 5 in "kM" becomes a quantity habit titled "Run (km)"; an unknown unit is
            // shown by its raw symbol.
            var isQuantity = goalUnit != Repetitions || goal > 1;
            var (repeatCount, step, period) = Frequency(String(root, "regularly"));
            var name = (String(root, "name") ?? string.Empty).Trim();
            var habit = new HabitModel
            {
                Title = isQuantity && goalUnit != Repetitions
                    ? $"{name} ({(_units.TryGetValue(goalUnit, out var unit) ? unit.symbol : goalUnit)})"
                    : name,
                RepeatCount = repeatCount,
                RepeatInterval = step,
                RepeatPeriod = period,
                DisplayMetric = isQuantity
                    ? DisplayMetric.Quantity
                    : DisplayMetric.Sequence,
                TargetQuantity = isQuantity ? goal : 1,
                StartAt = reader.IsDBNull(2) ? null : DateTime.TryParseExact(
                    reader.GetString(2),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var startDate) ? startDate : null,
                CreatedAt = now,
                UpdatedAt = now
            };
            habit.RepeatWeekdays = ToWeekdays(String(root, "regularly"));
            habit.KeepRepeatCountInStep(false);
            // The color is set only when accentColor parses as hex; otherwise the model keeps its
            // default.
            if (NearestColor.TryParseHex(String(root, "accentColor"), out var color))
                habit.Color = color;
            // Indexing the lookup with an unknown id yields an empty sequence rather than
            // throwing, so habits without logs get an empty list. Logs with a zero or negative
            // value are dropped, and for sequence habits each remaining log counts as 1.
            habit.TimesDone = logs[habitId]
                .Where(log => log.quantity > 0)
                .Select(log => Completion(
                    log.day,
                    isQuantity ? Convert(log.quantity, log.unit, goalUnit) : 1))
                .OrderBy(x => x.StartedAt)
                .ToList();
            // Because TimesDone is sorted by StartedAt, the last entry is the latest day; with no
            // completions this is null.
            habit.LastTimeDoneAt = habit.TimesDone.LastOrDefault()?.CompletedAt;
            // An archived habit doesn't carry a reminder forward.
            var isArchived = root.TryGetProperty("isArchived", out var a)
                && a.ValueKind == JsonValueKind.True;
            if (!isArchived && reminderTimes.TryGetValue(habitId, out var time))
                habit.PlannedTime = time;
            (isArchived
                ? (archived ??= new CategoryModel { Title = loc["Archived"] }).Habits
                : active.Habits)
                .Add(habit);
        }
        // The archived category is appended after the active one only if at least one archived
        // habit created it.
        var categories = archived is null ? [active] : new List<CategoryModel>(2) { active, archived };
        return new(categories, new()
        {
            MatchCompletionsByDay = true,
            HiddenCategories = archived is null ? [] : [archived]
        });
    }

    /// <summary>
    /// Factors are relative to one base unit per dimension (m, g, mL, sec); the symbol is what
    /// appears in a habit's title, so "kM" is displayed as "km".
    /// </summary>
    private static readonly Dictionary<string, (double factor, string symbol)> _units =
        new()
        {
            ["m"]   = (1.0, "m"),
            ["kM"]  = (1000.0, "km"),
            ["mi"]  = (1609.344, "mi"),
            ["ft"]  = (0.3048, "ft"),
            ["g"]   = (1.0, "g"),
            ["kg"]  = (1000.0, "kg"),
            ["lb"]  = (453.59237, "lb"),
            ["mL"]  = (1.0, "mL"),
            ["L"]   = (1000.0, "L"),
            ["sec"] = (1.0, "sec"),
            ["min"] = (60.0, "min"),
            ["hr"]  = (3600.0, "hr")
        };
    /// <summary>
    /// Unit symbol used for plain counts, and the fallback whenever unit_symbol is null.
    /// </summary>
    private const string Repetitions = "rep";

    private static Dictionary<string, (double goal, string unit)> ReadGoals(
        SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT habit_id, value, unit_symbol FROM habit_goals ORDER BY created_at";
        using var reader = command.ExecuteReader();
        var goals = new Dictionary<string, (double, string)>();
        while (reader.Read())
        {
            // Goals are added over time, each created in the unit of
            // the moment — the habit follows its most recent one (the
            // later one, per "created_at").
            goals[reader.GetString(0)] = (
                reader.GetDouble(1),
                reader.IsDBNull(2) ? Repetitions : reader.GetString(2));
        }
        return goals;
    }

    private static Dictionary<string, TimeOnly> ReadReminderTimes(
        SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        // A habit can have several daily reminders; when a row parses
        // to a usable time, the earliest one wins.
        command.CommandText =
            "SELECT habit_id, trigger_time FROM time_trigger_habit_reminds "
            + "WHERE habit_id IS NOT NULL AND trigger_time IS NOT NULL";
        using var reader = command.ExecuteReader();
        var times = new Dictionary<string, TimeOnly>();
        while (reader.Read())
        {
            if (!TimeOnly.TryParseExact(reader.GetString(1), "HH:mm",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
                continue;
            var habitId = reader.GetString(0);
            if (!times.TryGetValue(habitId, out var existing) || time < existing)
                times[habitId] = time;
        }
        return times;
    }

    /// <summary>
    /// Rows whose start_day isn't yyyy-MM-dd are skipped; a null value counts as 1 and a null unit
    /// as repetitions.
    /// </summary>
    private static ILookup<string, (DateTime day, double quantity, string unit)>
        ReadLogs(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            "SELECT habit_id, start_day, value, unit_symbol FROM habit_logs "
            + "WHERE start_day IS NOT NULL";
        using var reader = command.ExecuteReader();
        var logs = new List<(string habitId, DateTime day, double quantity, string unit)>();
        while (reader.Read())
        {
            if (!DateTime.TryParseExact(
                    reader.GetString(1),
                    "yyyy-MM-dd",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out var day))
            {
                continue;
            }
            logs.Add((
                reader.GetString(0),
                day,
                reader.IsDBNull(2) ? 1 : reader.GetDouble(2),
                reader.IsDBNull(3) ? Repetitions : reader.GetString(3)));
        }
        return logs.ToLookup(x => x.habitId,
            x => (x.day, x.quantity, x.unit));
    }

    /// <summary>
    /// For example, 2 "mi" into "kM" gives 2 × 1609.344 / 1000 = 3.218688. When either unit is
    /// missing from the table, the value is returned unchanged.
    /// </summary>
    private static double Convert(double value, string fromUnit, string toUnit)
    {
        if (fromUnit == toUnit)
            return value;
        if (!_units.TryGetValue(fromUnit, out var from)
            || !_units.TryGetValue(toUnit, out var to))
        {
            return value;
        }
        return value * from.factor / to.factor;
    }

    /// <summary>
    /// Array position is the bit index in Weekdays: mon is bit 0 through sun at bit 6.
    /// </summary>
    private static readonly string[] _weekdayNames =
        ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];

    /// <summary>
    /// "weekDays-mon,wed" sets bits 0 and 2, giving 5. Unrecognised names are dropped, and any
    /// other pattern, or null, yields 0.
    /// </summary>
    private static Weekdays ToWeekdays(string? regularly)
    {
        if (regularly is null || !regularly.StartsWith("weekDays-"))
            return 0;
        return regularly["weekDays-".Length..]
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(name => Array.IndexOf(_weekdayNames, name.Trim().ToLowerInvariant()))
            .Where(index => index >= 0)
            .Aggregate(Weekdays.None,
                (weekdays, index) => weekdays | (Weekdays)(1 << index));
    }

    /// <summary>
    /// "weekDays-mon,wed,fri" gives (3, 1, Weeks), counting every comma-separated entry;
    /// "dayInterval-3" gives (1, 3, Days). Null, other patterns or an unparseable interval fall
    /// back to daily (1, 1, Days).
    /// </summary>
    private static (int Count, int Step, Period Period) Frequency(string? regularly)
    {
        if (regularly is not null && regularly.StartsWith("weekDays-"))
        {
            // e.g. weekDays-mon,wed,fri — that many times, each week
            var count = regularly["weekDays-".Length..]
                .Split(',', StringSplitOptions.RemoveEmptyEntries).Length;
            return (Math.Max(1, count), 1, Period.Weeks);
        }
        if (regularly is not null && regularly.StartsWith("dayInterval-")
            && int.TryParse(regularly.AsSpan("dayInterval-".Length), out var days))
        {
            return (1, Math.Max(1, days), Period.Days);
        }
        return (1, 1, Period.Days);
    }

    /// <summary>
    /// Every completion is placed at noon of its logged day, with equal start and end times.
    /// </summary>
    private static TimeModel Completion(DateTime day, double quantity) =>
        new()
        {
            StartedAt = day.Date.AddHours(12),
            CompletedAt = day.Date.AddHours(12),
            Quantity = quantity
        };

    /// <summary>
    /// Returns null when the property is absent or isn't a JSON string, so callers treat both cases
    /// alike.
    /// </summary>
    private static string? String(JsonElement element, string name) =>
        element.TryGetProperty(name, out var value)
        && value.ValueKind == JsonValueKind.String
            ? value.GetString()
            : null;
}
