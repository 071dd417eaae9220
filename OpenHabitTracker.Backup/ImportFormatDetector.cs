/*
 * Identifies an import file's format from its content, using the file name only to prefer one
 * plain-text format over another. Detect checks leading bytes first: ZIP content is probed as a
 * Loop CSV export, then as a Google Keep takeout, and SQLite content is searched for Loop, then
 * Habitify schema text. Any other content is decoded as text and tested for HabitNow, then
 * Habitica, then the format its extension suggests, then Json, Tsv, Yaml and Markdown in that
 * order. The JSON and ZIP probes catch parse errors and return false, and content that matches no
 * check yields ImportFormat.Unknown.
 */
namespace OpenHabitTracker.Backup;

using System.IO.Compression;
using System.Text.Json;

/// <summary>Content based import format detection.</summary>
public static class ImportFormatDetector
{
    private static readonly byte[] _zipSignature = [0x50, 0x4B, 0x03, 0x04];
    private static readonly byte[] _sqliteSignature = "SQLite format 3\0"u8.ToArray();

    /// <summary>
    /// Order matters: when the extension hint does not match, the first format whose check passes
    /// wins, so Markdown, whose test accepts any line starting with "# ", is tried last.
    /// </summary>
    private static readonly ImportFormat[] _textFormats =
    [
        ImportFormat.Json, ImportFormat.Tsv, ImportFormat.Yaml, ImportFormat.Markdown
    ];

    public static ImportFormat Detect(string filename, byte[] content)
    {
        if (content.AsSpan().StartsWith(_zipSignature))
        {
            // A ZIP holding both Habits.csv and Checkmarks.csv is Loop; any other ZIP that is not
            // a Keep takeout is Unknown rather than going on to the text checks.
            if (IsLoopCsvExport(content))
            {
                return ImportFormat.LoopHabitTrackerBackupZip;
            }

            return IsGoogleKeepTakeout(content) ? ImportFormat.GoogleKeep : ImportFormat.Unknown;
        }

        if (content.AsSpan().StartsWith(_sqliteSignature))
        {
            if (IsLoopDatabase(content))
            {
                return ImportFormat.LoopHabitTrackerDatabase;
            }

            return IsHabitifyDatabase(content) ? ImportFormat.HabitifyDatabase : ImportFormat.Unknown;
        }

        using var reader = new StreamReader(new MemoryStream(content));
        var text = reader.ReadToEnd();

        // HabitNow and Habitica are checked before the extension hint, so a Habitica export named
        // .json is never reported as Json.
        if (IsHabitNowBackup(text))
        {
            return ImportFormat.HabitNow;
        }

        if (IsHabiticaUserData(text))
        {
            return ImportFormat.Habitica;
        }

        // Trimming '\r' makes CRLF and LF files give the same lines; Split always returns at least
        // one element, so lines[0] exists even for empty content.
        var lines = text.Split('\n').Select(line => line.TrimEnd('\r')).ToArray();
        var hinted = GetExtensionHint(filename);
        // The extension is only a preference: a file named backup.yaml whose content fails the
        // YAML check still goes through the ordered list and may come back as Json or Markdown.
        if (hinted != ImportFormat.Unknown && Matches(hinted, text, lines))
        {
            return hinted;
        }

        return _textFormats.FirstOrDefault(format => Matches(format, text, lines), ImportFormat.Unknown);
    }

    private static ImportFormat GetExtensionHint(string filename) => Path.GetExtension(filename).ToLowerInvariant() switch
    {
        ".json" => ImportFormat.Json,
        ".tsv" => ImportFormat.Tsv,
        ".yaml" or ".yml" => ImportFormat.Yaml,
        ".md" => ImportFormat.Markdown,
        _ => ImportFormat.Unknown
    };

    private static bool Matches(ImportFormat format, string text, string[] lines) => format switch
    {
        ImportFormat.Json => IsJsonBackup(text),
        ImportFormat.Tsv => IsTsvBackup(lines),
        ImportFormat.Yaml => IsYamlBackup(lines),
        ImportFormat.Markdown => lines.Any(line => line.StartsWith("# ")),
        _ => false,
    };

    private static bool IsJsonBackup(string text)
    {
        if (!text.TrimStart().StartsWith('{'))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            // A JSON object qualifies only if it has a top-level Settings or Categories property;
            // arrays, scalars and other objects give false.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                   (document.RootElement.TryGetProperty("Settings", out _) || document.RootElement.TryGetProperty("Categories", out _));
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool IsTsvBackup(string[] lines)
    {
        // Only the first line is checked; the three column names may appear in any order among
        // other tab-separated columns.
        var header = lines[0].Split('\t');
        return header.Contains("ContentType") && header.Contains("Category") && header.Contains("Title");
    }

    // YAML backups start with a Settings or Categories key
    private static bool IsYamlBackup(string[] lines) =>
        lines.FirstOrDefault(line => line.Length > 0 && line != "---" && !line.StartsWith('#'))
            is { } first && (first.StartsWith("Settings:") || first.StartsWith("Categories:"));

    private static bool IsLoopDatabase(byte[] content) =>
        content.AsSpan().IndexOf("CREATE TABLE Repetitions"u8) >= 0 &&
        content.AsSpan().IndexOf("freq_num"u8) >= 0;

    private static bool IsHabitifyDatabase(byte[] content) =>
        content.AsSpan().IndexOf("CREATE TABLE backup_metadata"u8) >= 0 &&
        content.AsSpan().IndexOf("CREATE TABLE habit_logs"u8) >= 0;

    // HabitNow backups start with 'C', 15 digits and "{C"
    private static bool IsHabitNowBackup(string text) =>
        text.Length >= 18 && text[0] == 'C' && !text.AsSpan(1, 15).ContainsAnyExceptInRange('0', '9')
        && text.AsSpan(16, 2).SequenceEqual("{C".AsSpan());

    // Habitica user data: { data: { tasks: { dailys: [] } } }, with or without the data wrapper
    private static bool IsHabiticaUserData(string text)
    {
        if (!text.TrimStart().StartsWith('{'))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // When the root is an object with an object-valued data property, the check moves into
            // it; otherwise the root itself must hold a tasks object with a dailys property of any
            // type.
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data) && data.ValueKind == JsonValueKind.Object)
            {
                root = data;
            }

            return root.ValueKind == JsonValueKind.Object && root.TryGetProperty("tasks", out var tasks) &&
                   tasks.ValueKind == JsonValueKind.Object && tasks.TryGetProperty("dailys", out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    private static bool IsLoopCsvExport(byte[] content)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(content));
            return archive.GetEntry("Habits.csv") is not null && archive.GetEntry("Checkmarks.csv") is not null;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    private static bool IsGoogleKeepTakeout(byte[] content)
    {
        try
        {
            using var archive = new ZipArchive(new MemoryStream(content));
            // Only entries ending in .json, matched case-insensitively, are read, and the scan
            // stops at the first one GoogleKeepNote.IsNote accepts.
            foreach (var entry in archive.Entries.Where(entry => entry.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
            {
                using var reader = new StreamReader(entry.Open());
                if (GoogleKeep.GoogleKeepNote.IsNote(reader.ReadToEnd()))
                {
                    return true;
                }
            }

            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }
}
