/*
 * Points the app's database at a throwaway folder before any test runs: on Linux
 * LocalApplicationData follows XDG_DATA_HOME, so the user's own database is never touched. The
 * database is then created once, as the App's static constructor does, and serves the whole run;
 * tests run one at a time and each works on offerings and students of its own.
 */
using System.Runtime.CompilerServices;
using GradeManagerWpf.Database;
using Microsoft.Data.Sqlite;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GradeManagerWpf.Tests;

internal static class TestDatabase
{
    public static readonly string DataFolder =
        Path.Combine(Path.GetTempPath(), "GradeManagerTests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void CreateThrowawayDatabase()
    {
        // GetFolderPath gives an empty path for a folder that does not exist, which would put
        // the database in the working folder, so the folder is made first.
        Directory.CreateDirectory(DataFolder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
        DatabaseManager.InitializeDatabase();

        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            SqliteConnection.ClearAllPools();
            Directory.Delete(DataFolder, recursive: true);
        };
    }

    /// <summary>
    /// Counts rows with a query that takes one id, for checks no service reads back.
    /// </summary>
    public static long Count(string sql, long id)
    {
        using var connection = DatabaseManager.GetConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Parameters.AddWithValue("$id", id);
        return (long)command.ExecuteScalar()!;
    }
}
