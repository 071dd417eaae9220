using System.Text.Json;
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using Microsoft.Extensions.Localization;

namespace OpenHabitTracker.Backup.HabitNow;

/// <summary>
/// Reads a HabitNow backup into the app's data model.
/// </summary>
public class HabitNowImport(IStringLocalizer loc)
{
  public async Task<ImportedData> ReadDataFile(Stream stream)
  {
    var uncategorized = new CategoryModel();
    CategoryModel? archived = null;
    var categoriesById = new Dictionary<string, CategoryModel>();
    // Uncategorized is always the first category, even when no item lands in it.
    var categories = new List<CategoryModel>(1) { uncategorized };

    using var reader = new StreamReader(stream);

    // A file is a series of segments, each begins with a brace and its
    // letter; only the first segment of each letter is read
    var sections = (await reader.ReadToEndAsync())
      .Trim().Split('{')
      .Skip(1)
      .Where(x => x.Length > 0)
      .GroupBy(x => x[0])
      .ToDictionary(g => g.Key,
        g => g.First()[1..].Split('|', StringSplitOptions.RemoveEmptyEntries));

    // A category id that appears twice makes ToDictionary throw.
    var categoryNames = sections.GetValueOrDefault('C', [])
      .Select(x => x.Split(';'))
      .Where(x => x.Length >= 3)
      .ToDictionary(x => x[0],
        x => CategoryName(x[2]));

    // Ten fields cover every index that ToHabit and ToTask read without a check; fields 10 to 13
    // are checked where they are used.
    var activities = sections.GetValueOrDefault('H', [])
      .Select(x => x.Split(';'))
      .Where(x => x.Length >= 10)
      .ToList();

    // The lookup yields an empty sequence for an id without entries, so any record id can index
    // it.
    var entriesByActivityId = sections.GetValueOrDefault('X', [])
      .Select(x => x.Split(';'))
      .Where(x => x.Length >= 3)
      .ToLookup(x => x[0]);

    var timesByActivityId = ReminderTimes(
      sections.GetValueOrDefault('R', []));

    DateTime now = DateTime.Now;

    foreach (var cohort in activities
      .Where(x => x[5].StartsWith('0'))
      .GroupBy(x => x[1].TrimStart('-')))
    {
      // The record without a leading minus is the current one,
      // otherwise the one with the latest date
      var latest = cohort.FirstOrDefault(x => !x[1].StartsWith('-'))
        ?? cohort.OrderBy(x => ToDate(x[6], 0)).Last();
      // Min skips records without a date and is null when none has one.
      var habit = ToHabit(latest, cohort.Min(x => ToDate(x[6], 0)), now);

      habit.TimesDone = cohort
        .SelectMany(track => entriesByActivityId[track[0]])
        .Select(entry => ToCompletion(entry, habit.DisplayMetric))
        .OfType<TimeModel>()
        .OrderBy(x => x.StartedAt)
        .ToList();
      habit.LastTimeDoneAt = habit.TimesDone.LastOrDefault()?.CompletedAt;

      // An active habit takes the earliest reminder of its records
      if (StateOf(latest) != 'b')
      {
        habit.PlannedTime = cohort
          .SelectMany(track => timesByActivityId[track[0]])
          .Select(time => (TimeOnly?)time)
          .Min();
      }

      // An archived habit goes here whatever its own category is.
      if (StateOf(latest) == 'b') // Archived
      {
        // It is created only on the first archived habit, so no empty hidden category is added.
        if (archived is null)
        {
          archived = new CategoryModel { Title = loc["Archived"] };
          categories.Add(archived);
        }
        archived.Habits.Add(habit);
      }
      else
      {
        ToCategory(latest[4]).Habits.Add(habit);
      }
    }

    // Kinds other than 0 and 1 are not imported.
    foreach (string[] task in activities
      .Where(x => x[5].StartsWith('1')))
    {
      ToCategory(task[4]).Tasks.Add(ToTask(task,
        timesByActivityId[task[0]].Select(time => (TimeOnly?)time).Min(), now));
    }

    var options = new MergeOptions
    {
      MatchCompletionsByDay = true,
      HiddenCategories = archived is not null
        ? [archived] : []
    };

    return new ImportedData(categories, options);

    string CategoryName(string name)
    {
      return _builtInCategories.TryGetValue(name, out var key)
        ? loc[key] : name;
    }

    /// <summary>
    /// Finds or creates the category a record belongs to. A record
    /// whose category is unknown lands in Uncategorized.
    /// </summary>
    CategoryModel ToCategory(string categoryId)
    {
      if (!categoryNames.TryGetValue(categoryId, out string? name))
        return uncategorized;

      // Categories are created on first use. Unused ones never appear, and the list keeps
      // first-use order after Uncategorized.
      if (!categoriesById.TryGetValue(categoryId, out var category))
      {
        category = new CategoryModel { Title = name };
        categoriesById[categoryId] = category;
        categories.Add(category);
      }

      return category;
    }
  }

  /// <summary>
  /// The reminder times by record id, read as HH:mm from the start of
  /// each reminder's third field; those that don't parse are left out.
  /// </summary>
  private static ILookup<string, TimeOnly> ReminderTimes(string[] records)
  {
    return records
      .Select(x => x.Split(';'))
      .Where(fields => fields.Length >= 3 && fields[2].Length >= 5)
      .Select(fields => (
        Id: fields[0],
        Parsed: TimeOnly.TryParseExact(fields[2][..5], "HH:mm",
          System.Globalization.CultureInfo.InvariantCulture,
          System.Globalization.DateTimeStyles.None, out TimeOnly time),
        Time: time))
      .Where(reminder => reminder.Parsed)
      .ToLookup(reminder => reminder.Id, reminder => reminder.Time);
  }

  private static readonly Dictionary<string, string> _builtInCategories = new()
  {
    { "00cn_quit", "Quit" },
    { "00cn_sports", "Sports" },
    { "00cn_nutrition", "Nutrition" },
    { "00cn_health", "Health" },
    { "00cn_study", "Study" },
    { "00cn_work", "Work" },
    { "00cn_home", "Household" },
    { "00cn_art", "Art" },
    { "00cn_entertainment", "Entertainment" },
    { "00cn_other", "Other" },
    { "00cn_task", "Task" },
    { "00cn_meditation", "Meditation" },
    { "00cn_social", "Social" },
    { "00cn_finance", "Finance" },
    { "00cn_outdoor", "Outdoor" },
  };


  /// <summary>
  /// Reads a habit one of its records describes. The record gives the
  /// title, the priority, the repeat and the target.
  /// </summary>
  private static HabitModel ToHabit(string[] fields, DateTime? startAt, DateTime now)
  {
    char type = fields[9].Length > 0 ? fields[9][0] : '0';
    char repeat = fields[9].Length > 1 ? fields[9][1] : '0';
    string question = fields.Length > 11 ? fields[11].Trim() : string.Empty;

    double explicitTarget = fields.Length > 13
      && double.TryParse(fields[13], System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture,
        out double parsed) ? parsed : 0;

    string days = fields.Length > 12 ? fields[12] : string.Empty;

    var (times, every, period) = Frequency(repeat, fields.Length > 10 ? fields[10] : string.Empty, days);

    var habit = new HabitModel
    {
      Title = question.Length > 0 && type == '1'
        ? fields[3].Trim() + " (" + question + ")"
        : fields[3].Trim(),
      Priority = ToPriority(fields[5]),
      RepeatCount = times,
      RepeatInterval = every,
      RepeatPeriod = period,
      StartAt = startAt,
      CreatedAt = now,
      UpdatedAt = now
    };

    if (repeat == '1') // Specific weekdays
      habit.RepeatWeekdays = ToWeekdays(days);
    else if (repeat == '4') // Specific days of the month
      habit.RepeatMonthDays = ToMonthDays(days);

    habit.KeepRepeatCountInStep(save: false);

    if (type == '1') // Numerical
    {
      habit.DisplayMetric = DisplayMetric.Quantity;
      // A missing, zero, negative or NaN target falls back to 1.
      habit.TargetQuantity = explicitTarget > 0 ? explicitTarget : 1;
    }
    else if (type == '6') // Timer
    {
      // A target is capped just below a day, the longest a timer can hold
      habit.DisplayMetric = DisplayMetric.Time;
      // Written as !(> 0) so that a NaN target also means no duration. TimeOnly.FromTimeSpan
      // throws at 24 hours or more, so 86399 seconds (23:59:59) is the most it takes.
      habit.Duration = !(explicitTarget > 0) ? null
        : TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(
          Math.Min(explicitTarget, TimeSpan.FromDays(1).TotalSeconds - 1)));
    }

    return habit;
  }

  /// <summary>
  /// The days are numbered 1 to 7; other values are skipped.
  /// </summary>
  private static Weekdays ToWeekdays(string days)
  {
    var weekdays = Weekdays.None;

    foreach (string day in days.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
      if (!int.TryParse(day, out int number) || number is < 1 or > 7)
        continue;

      // Day 1 maps to bit 6, day 2 to bit 0 and day 7 to bit 5.
      weekdays |= (Weekdays)(1 << ((number + 5) % 7));
    }

    return weekdays;
  }

  /// <summary>
  /// The days of the month 1 to 31 as a bit mask.
  /// </summary>
  private static int ToMonthDays(string days)
  {
    int mask = 0;

    foreach (string day in days.Split(' ', StringSplitOptions.RemoveEmptyEntries))
    {
      if (!int.TryParse(day, out int number) || number is < 1 or > 31)
        continue;

      // Day 1 is bit 0 and day 31 is bit 30, so the sign bit stays clear; "1 15" gives 16385.
      mask |= 1 << (number - 1);
    }

    return mask;
  }

  /// <summary>
  /// Translates the repeat choice and its parameter into the app's
  /// times, interval and period. Specific weekdays and days of the
  /// month count the days chosen.
  /// </summary>
  private static (int times, int every, Period period) Frequency(char repeat, string parameter, string days)
  {
    // An empty day list still counts as one day.
    int chosen = Math.Max(1,
      days.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);

    switch (repeat)
    {
      case '1': // Specific weekdays
        return (chosen, 1, Period.Weeks);
      case '2': // Period
        // The first character picks month ('1') or week and the rest is the count, so "13" means 3
        // times a month.
        if (parameter.Length > 1 && int.TryParse(parameter.AsSpan(1), out int times))
          return (Math.Max(1, times), 1,
            parameter[0] == '1' ? Period.Months : Period.Weeks);
        break;
      case '4': // Days of the month
        return (chosen, 1, Period.Months);
      case '7': // Every some days
        if (int.TryParse(parameter, out int every))
          return (1, Math.Max(1, every), Period.Days);
        break;
    }

    // An unknown repeat, or a parameter that doesn't parse, falls back to once a day.
    return (1, 1, Period.Days);
  }

  /// <summary>
  /// Reads a time the habit was completed, or null for entries
  /// in other states.
  /// </summary>
  private static TimeModel? ToCompletion(string[] entry, DisplayMetric displayMetric)
  {
    if (ToDate(entry[1], 0) is not DateTime day)
      return null;

    string state = entry[2].Length >= 2 ? entry[2][..2] : entry[2];

    double? quantity = entry.Length > 3
      && double.TryParse(entry[3],
        System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture,
        out double parsed) ? parsed : null;

    // "fd" always counts; "fc" counts only with a parsed quantity on a habit that has a metric.
    if (state != "fd" && !(state == "fc" && quantity is not null
      && displayMetric != DisplayMetric.None))
      return null;

    // The record gives a date, midday stands in for a time
    var start = Midday(day);

    return displayMetric switch
    {
      DisplayMetric.Quantity => new TimeModel
      {
        StartedAt = start,
        CompletedAt = start,
        Quantity = quantity ?? 1
      },
      DisplayMetric.Time => new TimeModel
      {
        StartedAt = start,
        CompletedAt = start.AddSeconds(quantity ?? 0)
      },
      _ => new TimeModel { StartedAt = start, CompletedAt = start }
    };
  }

  /// <summary>
  /// Reads a task: the title, the priority, the planned date and,
  /// when done, the completion date.
  /// </summary>
  private static TaskModel ToTask(string[] fields, TimeOnly? time, DateTime now)
  {
    var task = new TaskModel
    {
      Title = fields[3].Trim(),
      Priority = ToPriority(fields[5]),
      CreatedAt = now,
      UpdatedAt = now
    };

    if (ToDate(fields[6], 0) is DateTime day)
      task.PlannedAt = day.Date + (time?.ToTimeSpan() ?? TaskModel.DateOnlySentinel);

    if (StateOf(fields) == 'd') // Completed
    {
      // The done date is the second date in the same field, starting at offset 4.
      if (ToDate(fields[6], 4) is DateTime done)
        task.CompletedAt = Midday(done);
    }

    return task;
  }

  /// <summary>
  /// The state is the second character of the kind field, 'a' when missing.
  /// </summary>
  private static char StateOf(string[] fields)
    => fields[5].Length > 1 ? fields[5][1] : 'a';

  /// <summary>
  /// The priority is the number after the state.
  /// </summary>
  private static Priority ToPriority(string kindStatePriority)
  {
    // Example: "0b2" gives 2, Medium. Without a number that parses, the priority is High; 5 and
    // above give MinusTwo, 0 and below None.
    int priority = kindStatePriority.Length > 2
      && int.TryParse(kindStatePriority.AsSpan(2), out int parsed)
        ? parsed : 1;

    return priority switch
    {
      1 => Priority.High,
      2 => Priority.Medium,
      3 => Priority.Low,
      4 => Priority.MinusOne,
      > 0 => Priority.MinusTwo,
      _ => Priority.None,
    };
  }

  /// <summary>
  /// A date is written as a decade letter counting from A, a year digit,
  /// a month digit counting from 0 and a day digit counting from 1.
  /// </summary>
  private static DateTime? ToDate(string dates, int start)
  {
    if (dates.Length < start + 4)
      return null;

    // Example: "B4b1" is decade 2 and digit 4, so 2024, then month 'b' = 11 + 1 = December, day 1.
    // A letter before 'A' or a non-digit year gives null.
    int decade = dates[start] - 'A' + 1;
    int digit = dates[start + 1] - '0';
    int month = Base32(dates[start + 2]) + 1;
    int day = Base32(dates[start + 3]);

    if (decade < 1 || digit is < 0 or > 9 || month is < 1 or > 12)
      return null;

    int year = 2000 + decade * 10 + digit;

    // Base32 gives -1 for any other character, so a bad month or day falls out here, and
    // DaysInMonth rejects days such as February 30.
    return day < 1
      || day > DateTime.DaysInMonth(year, month)
      ? null : new DateTime(year, month, day);
  }

  /// <summary>
  /// 0-9 are the decimals, a-v continue the count.
  /// </summary>
  private static int Base32(char digit)
  {
    return digit switch
    {
      >= '0' and <= '9' => digit - '0',
      >= 'a' and <= 'v' => digit - 'a' + 10,
      _ => -1
    };
  }

  private static DateTime Midday(DateTime day)
    => day.Date.AddHours(12);
}
