/*
 * Keeps the app's SQLite database in a fixed file under the user's local application data folder.
 * GetConnection makes sure that folder exists, opens a connection and turns on foreign key
 * enforcement, which SQLite applies per connection, so every connection handed out enforces it.
 * Callers own the returned connection and must dispose it. InitializeDatabase runs the bundled
 * schema script only when the database file does not yet exist.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace GradeManagerWpf.Database;

public static class DatabaseManager
{
    private static readonly string DatabaseFile =
        Path.Combine(
            Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData),
            "GradeManager",
            "grade_manager.db");

    private static void EnsureDatabaseDirectory()
    {
        var directory = Path.GetDirectoryName(DatabaseFile);

        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }
    }

    public static SqliteConnection GetConnection()
    {
        EnsureDatabaseDirectory();

        var connectionString = $"Data Source={DatabaseFile}";

        var connection = new SqliteConnection(connectionString);
        connection.Open();

        using (var command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA foreign_keys = ON;";
            command.ExecuteNonQuery();
        }

        return connection;
    }

    public static void InitializeDatabase()
    {
        // The file check must come before GetConnection, because opening a connection creates the
        // file. Any existing file is left as it is.
        if (File.Exists(DatabaseFile))
        {
            return;
        }

        var schemaPath = Path.Combine(AppContext.BaseDirectory, "schema_sqlite.sql");
        var schemaSql = File.ReadAllText(schemaPath);

        using (var connection = GetConnection())
        using (var command = connection.CreateCommand())
        {
            // The whole script runs as one command text, so it can hold many statements separated
            // by semicolons.
            command.CommandText = schemaSql;
            command.ExecuteNonQuery();
        }
    }
}
