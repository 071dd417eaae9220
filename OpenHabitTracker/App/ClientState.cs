using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.App;

/// <summary>
/// The running program's one state: the settings and the categories, notes, tasks and habits by id,
/// each category's lists kept in step. It loads from and saves to one JSON data file.
/// </summary>
public partial class ClientState
{
    private readonly string _path;
    private readonly Lock _lock = new();

    public SettingsModel Settings { get; private set; } = new();

    public Dictionary<long, CategoryModel> Categories { get; } = [];

    public Dictionary<long, NoteModel> Notes { get; } = [];

    public Dictionary<long, TaskModel> Tasks { get; } = [];

    public Dictionary<long, HabitModel> Habits { get; } = [];

    /// <summary>Raised after every save, so that every open page can show the change.</summary>
    public event Action? Changed;

    public ClientState(string path)
    {
        _path = path;
        if (File.Exists(path))
        {
            using var stream = File.OpenRead(path);
            Load(stream);
        }
    }

    /// <summary>A state that is never saved, read from a data file's content.</summary>
    private ClientState(Stream stream)
    {
        _path = string.Empty;
        Load(stream);
    }

    private void Load(Stream stream)
    {
        var backup = JsonBackup.Read(stream);
        Settings = backup.Settings ?? new SettingsModel();
        foreach (var category in backup.Categories)
        {
            // A category with no title holds the items that have no category.
            if (category.Title.Length > 0)
            {
                Categories[category.Id] = category;
            }

            category.Notes.ForEach(x => Notes[x.Id] = x);
            category.Tasks.ForEach(x => Tasks[x.Id] = x);
            category.Habits.ForEach(x => Habits[x.Id] = x);
        }
    }

    public IEnumerable<ContentModel> AllContent => Notes.Values.Concat<ContentModel>(Tasks.Values).Concat(Habits.Values);

    public void Save()
    {
        lock (_lock)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(_path))!;
            Directory.CreateDirectory(directory);
            var temporary = _path + ".tmp";
            using (var stream = File.Create(temporary))
            {
                JsonBackup.Write(stream, Snapshot());
            }

            File.Move(temporary, _path, overwrite: true);
        }

        Changed?.Invoke();
    }

    /// <summary>The state in the data file's shape: the items with no category under a category with no title.</summary>
    private BackupFile Snapshot()
    {
        var uncategorized = new CategoryModel
        {
            Notes = Notes.Values.Where(x => x.CategoryId == 0).ToList(),
            Tasks = Tasks.Values.Where(x => x.CategoryId == 0).ToList(),
            Habits = Habits.Values.Where(x => x.CategoryId == 0).ToList()
        };
        return new BackupFile { Settings = Settings, Categories = [uncategorized, .. Categories.Values] };
    }

    /// <summary>Gives the item an id and puts it into its category.</summary>
    public void Add(ContentModel item)
    {
        var now = DateTime.Now;
        if (item.CreatedAt == default)
        {
            item.CreatedAt = now;
            item.UpdatedAt = now;
        }

        switch (item)
        {
            case NoteModel note:
                note.Id = NextId(Notes.Keys);
                Notes[note.Id] = note;
                break;
            case TaskModel task:
                task.Id = NextId(Tasks.Keys);
                Tasks[task.Id] = task;
                break;
            case HabitModel habit:
                habit.Id = NextId(Habits.Keys);
                Habits[habit.Id] = habit;
                break;
        }

        ListOf(item.CategoryId, item)?.Add(item);
    }

    public CategoryModel AddCategory(string title)
    {
        var category = new CategoryModel { Id = NextId(Categories.Keys), Title = title };
        Categories[category.Id] = category;
        return category;
    }

    /// <summary>Moves the item to another category, 0 for none.</summary>
    public void SetCategory(ContentModel item, long categoryId)
    {
        ListOf(item.CategoryId, item)?.Remove(item);
        item.CategoryId = categoryId;
        ListOf(categoryId, item)?.Add(item);
        item.UpdatedAt = DateTime.Now;
    }

    /// <summary>Deletes the item for good; to move it to the trash, set DeletedAt.</summary>
    public void Remove(ContentModel item)
    {
        ListOf(item.CategoryId, item)?.Remove(item);
        _ = item switch
        {
            NoteModel => Notes.Remove(item.Id),
            TaskModel => Tasks.Remove(item.Id),
            _ => Habits.Remove(item.Id)
        };
    }

    /// <summary>Deletes the category; its items then have no category.</summary>
    public void RemoveCategory(CategoryModel category)
    {
        foreach (var item in AllContent.Where(x => x.CategoryId == category.Id).ToList())
        {
            SetCategory(item, 0);
        }

        Categories.Remove(category.Id);
        Settings.HiddenCategoryIds.Remove(category.Id);
        if (Settings.SelectedCategoryId == category.Id)
        {
            Settings.SelectedCategoryId = null;
        }
    }

    private System.Collections.IList? ListOf(long categoryId, ContentModel item)
    {
        if (!Categories.TryGetValue(categoryId, out var category))
        {
            return null;
        }

        return item switch
        {
            NoteModel => category.Notes,
            TaskModel => category.Tasks,
            _ => category.Habits
        };
    }

    private static long NextId(IEnumerable<long> ids) => ids.DefaultIfEmpty().Max() + 1;
}
