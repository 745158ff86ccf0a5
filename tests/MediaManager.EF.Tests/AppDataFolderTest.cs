/*
 * Base class for the database tests. Each test instance makes its own temporary folder, points the
 * shared settings at it, and deletes the folder when disposed. The helpers initialize MoDb and run
 * raw SQL against a SQLite file, so a test can shape a database by hand and then check its
 * contents.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Threading.Tasks;
using ManagedConfig;
using Xunit;

// MoDb, OldDataImporter and Initial keep static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MediaManager.EF.Tests
{
    /// <summary>
    /// Gives each test an app data folder of its own.
    /// </summary>
    public abstract class AppDataFolderTest : IDisposable
    {
        protected AppDataFolderTest()
        {
            // Runs after the property initializer, so the folder already exists when MoDb looks
            // for its file there.
            MoSettings.Instance.AppDataFolder = AppDataFolder;
        }

        protected string AppDataFolder { get; } = Directory.CreateTempSubdirectory("modb-tests").FullName;

        /// <summary>
        /// Reads MoSettings rather than AppDataFolder, so it follows a test that points the
        /// settings at another folder.
        /// </summary>
        protected string DbPath => Path.Combine(MoSettings.Instance.AppDataFolder, "modb.sqlite");

        protected static async Task InitializeDatabase()
        {
            // Starts initialization and then waits for it, in the same order Program uses.
            MoDb.InitializeEF();
            await MoDb.AwaitInitialization();
        }

        protected static void ExecuteSql(string file, string sql)
        {
            // SQLite creates the file if it is missing, which lets a test build a database from
            // nothing.
            using (var connection = new SQLiteConnection($"Data Source='{file}'"))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first column of each row, as text.
        /// </summary>
        protected static List<string> Query(string file, string sql)
        {
            var values = new List<string>();
            using (var connection = new SQLiteConnection($"Data Source='{file}'"))
            using (var command = new SQLiteCommand(sql, connection))
            {
                connection.Open();
                using (var reader = command.ExecuteReader())
                    while (reader.Read())
                        values.Add(Convert.ToString(reader.GetValue(0)));
            }
            return values;
        }

        public void Dispose()
        {
            Directory.Delete(AppDataFolder, true);
        }
    }
}
