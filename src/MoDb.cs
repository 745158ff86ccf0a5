/*
 * Provides the application's database context over a SQLite file named modb.sqlite in the app data
 * folder, plus the static startup logic that prepares that file. InitializeEF starts one
 * background task that checks for a __MigrationHistory table and for legacy data, then either runs
 * migrations on the existing file or backs it up and rebuilds it. Initial.ShouldMigrateFrom2021
 * and the stored task are shared static state: the first is written before RecreateDataBase reads
 * it, and AwaitInitialization waits on the second. Each static helper creates and disposes its own
 * short-lived context.
 */
using MediaManager.Config;
using System;
using System.Diagnostics;
using System.Linq;
using System.Data.SQLite;
using System.Threading.Tasks;
using MediaManager.Model;
using MediaManager.Utils;
using MediaManager.EF.Migrations;
using ManagedConfig;
using System.IO;
using log4net;

namespace MediaManager.EF
{
    public class MoDb : DbContext
    {
        /// <summary>
        /// Set only by InitializeEF; while it is null, AwaitInitialization returns at once.
        /// </summary>
        private static Task initializeEFTask;
        public DbSet<Collection> Collections { get; set; }
        public DbSet<Session> Sessions { get; set; }
        public DbSet<Genre> Genres { get; set; }
        public DbSet<Artist> Artists { get; set; }
        public DbSet<Album> Albums { get; set; }
        public DbSet<MediaFile> MediaFiles { get; set; }
#pragma warning disable 169
        public DbSet<OtherFile> OtherFiles { get; set; }
        public DbSet<AutoripInfo> AutoripInfos { get; set; }
        public DbSet<FingerprintCutInfo> FpCutInfos { get; set; }
        public DbSet<ConvertInfo> ConvertInfos { get; set; }
        public DbSet<ConvertInfo.ConvertQualityInfo> ConvertQualityInfos { get; set; }
        public DbSet<MusicSearchInfo> MusicSearchInfos { get; set; }
        public DbSet<VideoInfo> VideoInfos { get; set; }
        public DbSet<ACStreamStorage> ACStreamStorages { get; set; }
        public DbSet<ACTrackStorage> ACTrackStorages { get; set; }
#pragma warning restore

        public static ILog Logger { get; } = LogManager.GetLogger("MediaManager.EF");
        private static string DbPath
        {
            get
            {
                // Resolved on every access, so contexts created after AppDataFolder changes use
                // the new location.
                return Path.Combine(MoSettings.Instance.AppDataFolder, "modb.sqlite");
            }
        }
        public MoDb()
           : base(new SQLiteConnection("Data Source='" + DbPath + "'"))
        {
        }
        public static void InitializeEF()
        {
            // Runs on the thread pool so startup is not blocked; an exception rethrown by
            // RecreateDataBase surfaces only to a caller of AwaitInitialization.
            initializeEFTask = Task.Run(() =>
            {
                Logger.Info("Initializing database...");
                // Must come first, because both the branch below and the backup name in
                // RecreateDataBase read the flag it sets.
                CheckIf2021VersionDetected();
                if (Initial.ShouldMigrateFrom2021)
                {
                    // The current file is backed up but kept, and migrations then run on it with
                    // newDataBase set to true.
                    RecreateDataBase(false);
                    return;
                }
                if (OldDataImporter.ShouldImportDataFromPreviousVersion())
                {
                    // Legacy data is present, so the current file is backed up and deleted before
                    // a fresh database is built.
                    RecreateDataBase(true);
                    return;
                }
                // If migrating the existing file fails, it falls back to a backup, delete and full
                // rebuild.
                if (!OnInitializeEF(false))
                    RecreateDataBase(true);
            });
        }
        private static void CheckIf2021VersionDetected()
        {
            using (var db = new MoDb())
            {
                SQLiteConnection conn = db.Connection;
                using (SQLiteCommand cmd = new SQLiteCommand("SELECT COUNT(*) FROM __MigrationHistory", conn))
                {
                    conn.Open();
                    try
                    {
                        // When the table is missing the query throws, and that is treated the same
                        // as an empty migration history.
                        Initial.ShouldMigrateFrom2021 = Convert.ToInt32(cmd.ExecuteScalar()) > 0;
                    }
                    catch (Exception) { Initial.ShouldMigrateFrom2021 = false; }
                    finally
                    {
                        conn.Close();
                    }
                }
            }
        }
        public static void RecreateDataBase(bool deleteCurrentDatabase)
        {
            string backupFileName = $"modb_{DateTime.Now:yyyyddMM HHmmss}{(Initial.ShouldMigrateFrom2021 ?"_2021":"")}.sqlite";
            Logger.Info($"A new backup is created for the current database: backup\\{backupFileName} and a new database is created.");
            try
            {
                string appDataFolder = MoSettings.Instance.AppDataFolder;
                Directory.CreateDirectory(Path.Combine(appDataFolder, "backup"));
                var dbFilePath = DbPath;
                if (File.Exists(dbFilePath))
                {
                    File.Copy(dbFilePath, Path.Combine(appDataFolder, "backup", backupFileName));
                    if (deleteCurrentDatabase)
                    {
                        // Runs pending finalizers so that unreferenced connection objects release
                        // the file before File.Delete.
                        GC.Collect();
                        GC.WaitForPendingFinalizers();
                        File.Delete(dbFilePath);
                    }
                }
                // The boolean result is not checked here, because OnInitializeEF logs its own
                // errors.
                OnInitializeEF(true);
            }
            catch(Exception ex)
            {
                string message = ExceptionHelper.GetExceptionMessage(ex, false);
                Logger.Error("Cannot recreate the data base: " + message);
                // Rethrown after logging, so the failure reaches the initialization task.
                throw;
            }
        }
        private static bool OnInitializeEF(bool newDataBase)
        {
            var sw = Stopwatch.StartNew();
            Logger.Info("Initializing data base for the first time: '" + DbPath + "'");
            using (var db = new MoDb())
            {
                try
                {
                    db.RunMigrations(newDataBase);
                    // Queries Genres once inside the try, so a schema that does not match after
                    // migration is reported as a false result.
                    string firstGenreName = db.Genres.FirstOrDefault(null)?.Name;
                    Logger.Info($"The initialization took {sw.Elapsed.TotalMilliseconds:0} ms. First genre is {firstGenreName}");
                    return true;
                }
                catch (Exception x)
                {
                    string message = ExceptionHelper.GetExceptionMessage(x, false);
                    Logger.Error("Cannot initialize the data base: " + message);
                    return false;
                }
            }
        }
        public static async Task AwaitInitialization()
        {
            if (initializeEFTask == null)
                return;
            await initializeEFTask;
        }
        public Task SaveChangesAsync()
        {
            // Runs the synchronous SaveChanges on another thread, so the context must not be used
            // until the returned task completes.
            return Task.Run(() => SaveChanges());
        }
    }
}
