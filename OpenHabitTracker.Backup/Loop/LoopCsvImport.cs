/*
 * Turns a Loop zip export into categories of habits. ReadDataFile reads Habits.csv row by row into
 * HabitModel objects. For each row it calls ReadCompletions, which finds that habit's
 * Checkmarks.csv by its position prefix and returns dated completions sorted by time. Each habit
 * goes to the top-level category, to one category per Category value, or to an archived category
 * created on first need. The result carries merge options that match completions by day and hide
 * the archived category.
 */
using System.Globalization;
using System.IO.Compression;
using CsvHelper;
using CsvHelper.Configuration;
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using Microsoft.Extensions.Localization;

namespace OpenHabitTracker.Backup.Loop;

public class LoopCsvImport
{
    private readonly IStringLocalizer _loc;
    /// <summary>
    /// Built with the invariant culture, so both CSV files are read the same way whatever the
    /// machine's regional settings.
    /// </summary>
    private readonly CsvConfiguration _csvConfiguration;

    public LoopCsvImport(IStringLocalizer loc)
    {
        _loc = loc;
        _csvConfiguration = new CsvConfiguration(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Reads the Loop export (a zip archive): the habits from Habits.csv and the completions of
    /// each habit from its own Checkmarks.csv.
    /// </summary>
    public async Task<ImportedData> ReadDataFile(Stream stream)
    {
        // The whole input is copied into memory and the archive is opened on that copy, so the
        // caller's stream is read through to its end.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        using var archive = new ZipArchive(buffer);

        // Without Habits.csv there is nothing to import, so the method throws instead of returning
        // empty data.
        var dataFile = archive.GetEntry("Habits.csv") ??
                       throw new InvalidDataException("The zip has no Habits.csv");

        var now = DateTime.Now;
        var topLevel = new CategoryModel();
        CategoryModel? archived = null;
        var categories = new Dictionary<string, CategoryModel>();
        // The top-level category is always first; named and archived categories follow in the
        // order their first habit appears.
        var allCategories = new List<CategoryModel>(1) { topLevel };

        using var reader = new StreamReader(dataFile.Open());
        using var csv = new CsvReader(reader, _csvConfiguration);

        // Also skip the header row.
        await csv.ReadAsync();
        csv.ReadHeader();

        // The Category column only exists in newer versions of the app.
        var hasCategories = csv.HeaderRecord.Contains("Category");

        while (await csv.ReadAsync())
        {
            var position = csv.GetField("Position") ?? string.Empty;
            var name = (csv.GetField("Name") ?? string.Empty).Trim();
            // Any Type other than exactly NUMERICAL, including a missing one, makes a yes/no
            // habit.
            var isNumerical = csv.GetField("Type") == "NUMERICAL";

            var unit = isNumerical
                ? (csv.GetField("Unit") ?? string.Empty).Trim()
                : string.Empty;

            // Missing or unparseable frequency fields default to 1, giving once every day; 3 over
            // 7 becomes three times a week.
            var (repeatCount, repeatInterval, repeatPeriod) = LoopFormat.Frequency(
                ParseInt64(csv.GetField("FrequencyNumerator"), 1),
                ParseInt64(csv.GetField("FrequencyDenominator"), 1));

            // TargetQuantity falls back to 1 for yes/no habits and whenever Target Value does not
            // parse.
            var habit = new HabitModel
            {
                Title = LoopFormat.Title(name, unit),
                RepeatCount = repeatCount,
                RepeatInterval = repeatInterval,
                RepeatPeriod = repeatPeriod,
                DisplayMetric = isNumerical ? DisplayMetric.Quantity : DisplayMetric.ToDo,
                TargetQuantity = isNumerical && double.TryParse(
                    csv.GetField("Target Value"),
                    NumberStyles.Float, CultureInfo.InvariantCulture,
                    out var target) ? target : 1,
                TimesDone = await ReadCompletions(archive, position, isNumerical),
                CreatedAt = now, UpdatedAt = now
            };

            // TimesDone comes back sorted, so its last entry is the latest completion; a habit
            // with none keeps a null LastTimeDoneAt.
            habit.LastTimeDoneAt = habit.TimesDone.LastOrDefault()?.CompletedAt;

            // A colour that does not parse leaves Color unset here.
            if (NearestColor.TryParseHex(csv.GetField("Color"), out var color))
            {
                habit.Color = color;
            }

            var category = hasCategories ? (csv.GetField("Category") ?? string.Empty).Trim() : string.Empty;

            // Archiving wins over the Category column: an archived habit goes to the archived
            // category even when it names another one. Only the exact text true counts as
            // archived.
            if (csv.GetField("Archived?") == "true")
            {
                if (archived is null)
                {
                    // Created only on first need, so no empty archived category appears when
                    // nothing is archived.
                    archived = new CategoryModel { Title = _loc["Archived"] };
                    allCategories.Add(archived);
                }

                archived.Habits.Add(habit);
            }
            else if (category.Length > 0)
            {
                // Categories are keyed by the trimmed title with a case-sensitive comparison, so
                // Health and health become two separate categories.
                if (!categories.TryGetValue(category, out var model))
                {
                    categories[category] = model = new CategoryModel { Title = category };
                    allCategories.Add(model);
                }

                model.Habits.Add(habit);
            }
            else
            {
                topLevel.Habits.Add(habit);
            }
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

        return new ImportedData(allCategories, options);
    }

    /// <summary>
    /// Reads the completions of one habit out of its Checkmarks.csv file, which Loop stores inside
    /// the archive in a folder named after the habit's position. Every completion is remembered at midday.
    /// </summary>
    private async Task<List<TimeModel>> ReadCompletions(ZipArchive archive, string position, bool isNumerical)
    {
        // Matches by folder prefix: position 3 matches "3 Run/Checkmarks.csv" but not "30
        // Run/Checkmarks.csv", because a space must follow the position. A habit with no matching
        // file gets an empty list.
        var entry = archive.Entries.FirstOrDefault(x =>
            x.Name == "Checkmarks.csv" && x.FullName.StartsWith(position + " "));

        var times = new List<TimeModel>();

        if (entry is null)
        {
            return times;
        }

        using var reader = new StreamReader(entry.Open());
        using var csv = new CsvReader(reader, _csvConfiguration);

        // Also skip the header row.
        await csv.ReadAsync();
        csv.ReadHeader();

        while (await csv.ReadAsync())
        {
            // Rows whose Date is not exactly in yyyy-MM-dd form are skipped.
            if (!DateTime.TryParseExact(csv.GetField("Date"), "yyyy-MM-dd",
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                continue;
            }

            var raw = csv.GetField("Value") ?? string.Empty;
            double quantity;

            // Unparseable, zero or negative values are dropped as non-completions; a stored 1500
            // gives a quantity of 1.5.
            if (isNumerical)
            {
                // Values are stored in thousandths.
                if (!long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var stored) || stored <= 0)
                {
                    continue;
                }

                quantity = stored / LoopFormat.NumericalScale;
            }
            else
            {
                // Any Value other than YES_MANUAL is dropped.
                if (raw != "YES_MANUAL")
                {
                    continue;
                }

                quantity = 1;
            }

            // Every completion of a day lands at noon, so StartedAt and CompletedAt are the same
            // moment.
            var moment = LoopFormat.Midday(date);

            times.Add(new TimeModel
            {
                StartedAt = moment,
                CompletedAt = moment,
                Quantity = quantity
            });
        }

        // Sorted by time because ReadDataFile takes the last entry as the latest completion.
        return times.OrderBy(x => x.StartedAt).ToList();
    }

    private static long ParseInt64(string? value, long fallback)
    {
        // Used for the frequency fields: empty or non-integer text yields the fallback instead of
        // throwing.
        return long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result)
            ? result
            : fallback;
    }
}
