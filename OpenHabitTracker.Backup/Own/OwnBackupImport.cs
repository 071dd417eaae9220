/*
 * Reads the program's own backup formats into a BackupFile. JSON goes to the shared JSON reader,
 * and YAML is deserialized with unknown keys ignored. TSV and Markdown are parsed row by row or
 * line by line into categories, and every item they make is stamped with the time of reading.
 */
using System.Globalization;
using CsvHelper;
using CsvHelper.Configuration;
using OpenHabitTracker.App;
using OpenHabitTracker.Data.Models;
using YamlDotNet.Serialization;

namespace OpenHabitTracker.Backup.Own;

/// <summary>The JSON backup: the data file's shape, top-level Settings and Categories.</summary>
public class JsonImport
{
    public Task<BackupFile> ReadDataFile(Stream stream) => Task.FromResult(JsonBackup.Read(stream));
}

/// <summary>The YAML backup: the same shape as the JSON backup.</summary>
public class YamlImport
{
    public async Task<BackupFile> ReadDataFile(Stream stream)
    {
        using var reader = new StreamReader(stream);
        var deserializer = new DeserializerBuilder().IgnoreUnmatchedProperties().Build();
        // An empty document deserializes to null, which becomes an empty BackupFile.
        return deserializer.Deserialize<BackupFile?>(await reader.ReadToEndAsync()) ?? new BackupFile();
    }
}

/// <summary>
/// The TSV backup: a header row naming at least ContentType, Category and Title (Content is read
/// where there is one), then one row per note, task or habit.
/// </summary>
public class TsvImport
{
    public async Task<BackupFile> ReadDataFile(Stream stream)
    {
        using var reader = new StreamReader(stream);
        // NoEscape mode treats quotes as ordinary characters, so a field ends only at a tab or a
        // line end.
        using var csv = new CsvReader(reader, new CsvConfiguration(CultureInfo.InvariantCulture) { Delimiter = "\t", Mode = CsvMode.NoEscape });
        // The first row is taken as the header, so the fields below are looked up by column name.
        await csv.ReadAsync();
        csv.ReadHeader();
        // A file without a Content column still loads, with empty note contents.
        var hasContent = csv.HeaderRecord!.Contains("Content");
        var categories = new Dictionary<string, CategoryModel>();
        var now = DateTime.Now;

        while (await csv.ReadAsync())
        {
            // Rows with the same trimmed category title share one category, and an empty title
            // makes one untitled category.
            var title = csv.GetField("Category")?.Trim() ?? string.Empty;
            if (!categories.TryGetValue(title, out var category))
            {
                categories[title] = category = new CategoryModel { Title = title };
            }

            var name = csv.GetField("Title")?.Trim() ?? string.Empty;
            // Only notes carry content; tasks and habits keep just their title.
            switch (csv.GetField("ContentType")?.Trim())
            {
                case "Note":
                    category.Notes.Add(new NoteModel { Title = name, Content = hasContent ? csv.GetField("Content") ?? string.Empty : string.Empty, CreatedAt = now, UpdatedAt = now });
                    break;
                case "Task":
                    category.Tasks.Add(new TaskModel { Title = name, CreatedAt = now, UpdatedAt = now });
                    break;
                case "Habit":
                    category.Habits.Add(new HabitModel { Title = name, CreatedAt = now, UpdatedAt = now });
                    break;
                default:
                    // Any other content type, including a missing one, stops the whole import with
                    // the row number in the message.
                    throw new InvalidDataException("Unknown content type in row " + csv.Parser.Row);
            }
        }

        return new BackupFile { Categories = categories.Values.ToList() };
    }
}

/// <summary>
/// The Markdown backup: a "# " line starts a category, a "## " line a note in it, and the lines
/// under that are the note's content.
/// </summary>
public class MarkdownImport
{
    public async Task<BackupFile> ReadDataFile(Stream stream)
    {
        using var reader = new StreamReader(stream);
        // Every item gets this same creation and update time.
        var now = DateTime.Now;
        var categories = new List<CategoryModel>();
        CategoryModel? category = null;
        NoteModel? note = null;
        var content = new List<string>();

        // Closes the open note by joining its collected lines with \n and trimming blank edges.
        // The buffer is cleared even when there is no note.
        void EndNote()
        {
            if (note is not null)
            {
                note.Content = string.Join('\n', content).Trim('\n', '\r', ' ');
            }

            content.Clear();
        }

        while (await reader.ReadLineAsync() is { } line)
        {
            // A category heading closes the open note, so lines after it, up to the next note
            // heading, belong to no note and are dropped.
            if (line.StartsWith("# "))
            {
                EndNote();
                note = null;
                categories.Add(category = new CategoryModel { Title = line[2..].Trim() });
            }
            else if (line.StartsWith("## "))
            {
                // A "### " line does not start with "## ", so deeper headings stay in the note's
                // content.
                EndNote();
                // A note that comes before any category heading gets an untitled category, which
                // is made once.
                if (category is null)
                {
                    categories.Add(category = new CategoryModel());
                }

                category.Notes.Add(note = new NoteModel { Title = line[3..].Trim(), Markdown = true, CreatedAt = now, UpdatedAt = now });
            }
            else if (note is not null)
            {
                // Lines before the first note heading are skipped.
                content.Add(line);
            }
        }

        // The last note is closed here, because no heading follows it.
        EndNote();
        return new BackupFile { Categories = categories };
    }
}
