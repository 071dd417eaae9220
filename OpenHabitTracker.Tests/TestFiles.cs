/*
 * Builds the backup inputs the import tests read. SQLite databases are made through a temporary
 * file, zip archives from name and text pairs, and the remaining formats are fixed text exports.
 * `KeyLocalizer` returns each key as its own text, so converted titles can be checked against the
 * keys.
 */
using System.IO.Compression;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Localization;

namespace OpenHabitTracker.Tests;

/// <summary>Makes the backup files that the tests read.</summary>
internal static class TestFiles
{
    public static byte[] Sqlite(params string[] statements)
    {
        // A Guid makes the temporary path unique for each call. With `Pooling=False`, disposing
        // the connection really closes the file before it is read and deleted.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        using (var connection = new SqliteConnection($"Data Source={path};Pooling=False"))
        {
            connection.Open();
            // Runs the statements in the order given, each as a non-query, so the CREATE TABLE
            // statements must come before the INSERTs.
            foreach (var statement in statements)
            {
                using var command = connection.CreateCommand();
                command.CommandText = statement;
                command.ExecuteNonQuery();
            }
        }

        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        return bytes;
    }

    public static byte[] Zip(params (string Name, string Text)[] entries)
    {
        using var buffer = new MemoryStream();
        // The archive must be disposed before `ToArray` so that its closing records are written.
        // `MemoryStream.ToArray` still works after the archive disposes the buffer.
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create))
        {
            foreach (var (name, text) in entries)
            {
                // Each writer is disposed within its own loop pass, which closes the entry before
                // the next one is created; in Create mode a `ZipArchive` allows only one open
                // entry at a time.
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        return buffer.ToArray();
    }

    public static MemoryStream Stream(byte[] bytes) => new(bytes);

    public static MemoryStream Stream(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Three habits, the third one archived, and repetitions for each of them.
    /// </summary>
    public static byte[] LoopDatabase() => Sqlite(
        "CREATE TABLE Habits (id INTEGER PRIMARY KEY, archived INTEGER, color INTEGER, freq_den INTEGER, freq_num INTEGER, name TEXT, position INTEGER, type INTEGER, target_value REAL, unit TEXT)",
        "CREATE TABLE Repetitions (id INTEGER PRIMARY KEY, habit INTEGER, timestamp INTEGER, value INTEGER)",
        "INSERT INTO Habits VALUES (1, 0, 8, 7, 3, 'Walk', 0, 0, 0, ''), (2, 0, 16777215, 1, 1, 'Run', 1, 1, 5, 'km'), (3, 1, 0, 1, 1, 'Old', 2, 0, 0, '')",
        "INSERT INTO Repetitions (habit, timestamp, value) VALUES (1, 1767225600000, 2), (1, 1767312000000, 3), (2, 1767225600000, 2500), (3, 1767225600000, 2)");

    /// <summary>
    /// Mirrors a Loop CSV export. There is a top-level `Habits.csv` and `Checkmarks.csv`, plus one
    /// checkmark file per habit in a folder named by position and name. Read has manual and
    /// automatic checks. Swim has numeric values, including a 0.
    /// </summary>
    public static byte[] LoopCsvZip() => Zip(
        ("Habits.csv", "Position,Name,Type,Target Value,FrequencyNumerator,FrequencyDenominator,Color,Unit,Archived?,Category\n" +
                       "001,Read,YES_NO,0,1,1,#039BE5,,false,Mind\n002,Swim,NUMERICAL,2,2,7,#D32F2F,laps,true,\n"),
        ("Checkmarks.csv", "Date,Read,Swim\n"),
        ("001 Read/Checkmarks.csv", "Date,Value\n2026-01-02,YES_MANUAL\n2026-01-01,YES_AUTO\n2026-01-03,YES_MANUAL\n"),
        ("002 Swim/Checkmarks.csv", "Date,Value\n2026-01-02,3000\n2026-01-03,0\n"));

    public const string Habitica = """
        {"data":{"preferences":{"timezoneOffset":-60,"dayStart":0},
         "tags":[{"id":"t1","name":"Health"}],
         "tasks":{
          "todos":[{"text":"Buy milk","tags":["t1"],"completed":true,"dateCompleted":"2026-01-02T10:00:00Z",
                    "checklist":[{"text":"Shop","completed":true}],"date":"2026-01-05T00:00:00Z"}],
          "dailys":[{"text":"Stretch","frequency":"weekly","everyX":1,"repeat":{"m":true,"t":false,"w":true,"th":false,"f":true,"s":false,"su":false},
                     "history":[{"date":1767261600000,"completed":true},{"date":1767348000000,"completed":false}]}],
          "habits":[{"text":"Water","tags":[],"history":[{"date":"2026-01-03T08:00:00Z","scoredUp":2,"scoredDown":0}]}]}}}
        """;

    /// <summary>
    /// Habit a has two goals, a valid log and a log with the day "bad". Archived habit b has a log
    /// with value 0. Both have reminder times.
    /// </summary>
    public static byte[] Habitify() => Sqlite(
        "CREATE TABLE backup_metadata (version INTEGER)",
        "CREATE TABLE habits (id TEXT, root_data TEXT, start_date TEXT, created_at INTEGER)",
        "CREATE TABLE habit_goals (habit_id TEXT, value REAL, unit_symbol TEXT, created_at INTEGER)",
        "CREATE TABLE habit_logs (habit_id TEXT, start_day TEXT, value REAL, unit_symbol TEXT)",
        "CREATE TABLE time_trigger_habit_reminds (habit_id TEXT, trigger_time TEXT)",
        """INSERT INTO habits VALUES ('a', '{"name":"Run","regularly":"weekDays-mon,wed","accentColor":"#D32F2F"}', '2026-01-01', 1), ('b', '{"name":"Read","regularly":"dayInterval-2","isArchived":true}', NULL, 2)""",
        "INSERT INTO habit_goals VALUES ('a', 1, 'm', 1), ('a', 5, 'kM', 2)",
        "INSERT INTO habit_logs VALUES ('a', '2026-01-05', 2000, 'm'), ('a', 'bad', 1, 'kM'), ('b', '2026-01-06', 1, NULL), ('b', '2026-01-07', 0, NULL)",
        "INSERT INTO time_trigger_habit_reminds VALUES ('a', '18:30'), ('a', '07:15'), ('b', '09:00')");

    // Categories, habits (H: id;cohort;;title;category;kind-state-priority;dates;;;type-repeat;parameter;question;days;target),
    // entries (X: habit;date;state;quantity) and reminders (R: record;;time).
    public const string HabitNow =
        "C000000000000001{Ccat1;0;00cn_sports|cat2;0;Mine" +
        "{Hh1;h1;;Run;cat1;0a2;B601;;;11;1;km;2 4;5|h2;h2;;Meditate;cat2;0a1;B601;;;60;;;;600|h3;h3;;Old;cat2;0b3;B601;;;04;;;1 15;|t1;t1;;Pay bills;cat2;1d1;B60aB60b;;;00" +
        "{Xh1;B601;fc;3|h1;B602;fd;|h2;B601;fd;300|h3;B601;fd;|h1;B603;xx;1" +
        "{Rh1;0;07:30;|h3;0;06:00;|t1;0;09:15;";
}

/// <summary>
/// Marks every string as not found and returns the key as its value.
/// </summary>
internal sealed class KeyLocalizer : IStringLocalizer
{
    public LocalizedString this[string name] => new(name, name, true);

    /// <summary>
    /// The formatted indexer runs `string.Format` on the key itself.
    /// </summary>
    public LocalizedString this[string name, params object[] arguments] => new(name, string.Format(name, arguments), true);

    public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures) => [];
}
