using System.Text.Json;
using System.Text.Json.Serialization;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.App;

/// <summary>The shape of the data file and of the JSON backup: top-level Settings and Categories.</summary>
public class BackupFile
{
    public SettingsModel? Settings { get; set; }

    public List<CategoryModel> Categories { get; set; } = [];
}

/// <summary>The one (de)serialisation of the data file and the JSON backup.</summary>
public static class JsonBackup
{
    private static readonly JsonSerializerOptions _options = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() }
    };

    public static BackupFile Read(Stream stream)
        => JsonSerializer.Deserialize<BackupFile>(stream, _options) ?? new BackupFile();

    public static void Write(Stream stream, BackupFile backup)
        => JsonSerializer.Serialize(stream, backup, _options);
}
