namespace OpenHabitTracker.Data;

public enum Period { Days, Weeks, Months, Years }

[Flags]
public enum Weekdays
{
    None = 0,
    Monday = 1 << 0,
    Tuesday = 1 << 1,
    Wednesday = 1 << 2,
    Thursday = 1 << 3,
    Friday = 1 << 4,
    Saturday = 1 << 5,
    Sunday = 1 << 6
}

[Flags]
public enum MonthWeeks
{
    None = 0,
    First = 1 << 0,
    Second = 1 << 1,
    Third = 1 << 2,
    Fourth = 1 << 3,
    Last = 1 << 4
}

[Flags]
public enum Months
{
    None = 0,
    January = 1 << 0,
    February = 1 << 1,
    March = 1 << 2,
    April = 1 << 3,
    May = 1 << 4,
    June = 1 << 5,
    July = 1 << 6,
    August = 1 << 7,
    September = 1 << 8,
    October = 1 << 9,
    November = 1 << 10,
    December = 1 << 11
}

/// <summary>The order matters: lists show the values in descending order, High first.</summary>
public enum Priority { None, MinusTwo, MinusOne, Low, Medium, High }

public enum DisplayMetric { None, ToDo, Sequence, Quantity, Time }

public enum CompletionRule { AllHabits, AnyHabit }

public enum FilterDisplay { IncludedInResults, OnlyVisible, OnlyInFocus }

/// <summary>What a habit's ratio measures: the time elapsed since the last completion against the
/// desired interval, or against the average interval between completions.</summary>
public enum Ratio { ElapsedToDesired, ElapsedToAverage }

public enum Sort { Priority, Title, CreatedAt, UpdatedAt }

public record Streak(DateTime From, DateTime To, int Count);
