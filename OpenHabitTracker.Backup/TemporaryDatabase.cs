/*
 * Copies a stream into a uniquely named temp file, opens it as a read-only SQLite connection, and
 * deletes the file in Dispose, which the caller must call. Open deletes the file itself if copying
 * or opening fails, then rethrows.
 */
namespace OpenHabitTracker.Backup;

using Microsoft.Data.Sqlite;

/// <summary>Copies source databases to a temporary file and opens them read-only.</summary>
internal sealed class TemporaryDatabase : IDisposable
{
    private readonly string _path;

    public SqliteConnection Connection { get; }

    private TemporaryDatabase(string path, SqliteConnection connection)
    {
        _path = path;
        Connection = connection;
    }

    public static async Task<TemporaryDatabase> Open(Stream stream)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        try
        {
            await using (var file = File.Create(path))
            {
                await stream.CopyToAsync(file);
            }
        }
        catch
        {
            File.Delete(path);
            throw;
        }

        // Without pooling, disposing the connection closes the file, so the File.Delete in Dispose
        // can remove it.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false,
        }.ToString());
        try
        {
            connection.Open();
        }
        catch
        {
            connection.Dispose();
            File.Delete(path);
            throw;
        }

        return new TemporaryDatabase(path, connection);
    }

    /// <summary>Column names of a table.</summary>
    public HashSet<string> Columns(string table)
    {
        using var command = Connection.CreateCommand();
        command.CommandText = "SELECT name FROM pragma_table_info($table)";
        command.Parameters.AddWithValue("$table", table);
        using var reader = command.ExecuteReader();
        // Case-insensitive because SQLite column names are.
        var columns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            columns.Add(reader.GetString(0));
        }

        return columns;
    }

    public void Dispose()
    {
        Connection.Dispose();
        File.Delete(_path);
    }
}
