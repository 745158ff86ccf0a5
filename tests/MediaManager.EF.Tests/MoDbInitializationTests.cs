/*
 * Tests how MoDb initialization treats what it finds in the app data folder. A new database gets
 * migrations 1.0 and 1.1, and a partly migrated one gets only the missing step. A 2021 layout is
 * backed up and upgraded, or left as it was if the upgrade fails. Previous version data, or a
 * database without history, is backed up and replaced by an empty database.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ManagedConfig;
using MediaManager.Model;
using Xunit;

namespace MediaManager.EF.Tests
{
    public class MoDbInitializationTests : AppDataFolderTest
    {
        /// <summary>
        /// sqlite_sequence is left out because SQLite adds it for AUTOINCREMENT tables; ORDER BY
        /// name matches the sorted lists the tests expect.
        /// </summary>
        private const string TablesSql = "SELECT name FROM sqlite_master WHERE type = 'table' AND name <> 'sqlite_sequence' ORDER BY name";

        /// <summary>
        /// Folder where initialization keeps copies of the databases it upgrades or replaces.
        /// </summary>
        private string Backup => Path.Combine(AppDataFolder, "backup");

        /// <summary>
        /// Sorted, so the result does not depend on row order.
        /// </summary>
        private static string[] History()
        {
            using (var db = new MoDb())
                return db.MigrationHistories.ToList().Select(m => m.VersionText).OrderBy(v => v).ToArray();
        }

        private static void AddGenre(string name)
        {
            using (var db = new MoDb())
            {
                db.Genres.AddRange(new[] { new Genre { Name = name } });
                db.SaveChanges();
            }
        }

        private static string[] Genres()
        {
            using (var db = new MoDb())
                return db.Genres.ToList().Select(g => g.Name).ToArray();
        }

        [Fact]
        public async Task NewDatabaseIsCreatedAndKeptUpToDate()
        {
            await InitializeDatabase();
            // Sixteen tables: one per entity, the nested ConvertQualityInfos, and
            // MigrationHistories.
            Assert.Equal(new[] { "ACStreamStorages", "ACTrackStorages", "Albums", "Artists", "AutoripInfos", "Collections", "ConvertInfos", "ConvertQualityInfos",
                "FingerprintCutInfos", "Genres", "MediaFiles", "MigrationHistories", "MusicSearchInfos", "OtherFiles", "Sessions", "VideoInfos" }, Query(DbPath, TablesSql));
            Assert.Equal(new[] { "1.0", "1.1" }, History());
            AddGenre("Jazz");

            // A second initialization of an up-to-date database changes neither its history nor
            // its data.
            await InitializeDatabase();
            Assert.Equal(new[] { "1.0", "1.1" }, History());
            Assert.Equal(new[] { "Jazz" }, Genres());

            // a database whose history holds 1.0 alone
            ExecuteSql(DbPath, "ALTER TABLE VideoInfos DROP COLUMN VideoIntervals; ALTER TABLE VideoInfos DROP COLUMN Subtitles; DELETE FROM MigrationHistories WHERE Version = '1.1'");
            // Only the missing step runs: the history reads 1.0 and 1.1 again, Jazz survives, and
            // both dropped columns are back.
            await InitializeDatabase();
            Assert.Equal(new[] { "1.0", "1.1" }, History());
            Assert.Equal(new[] { "Jazz" }, Genres());
            Assert.Subset(Query(DbPath, "SELECT name FROM pragma_table_info('VideoInfos')").ToHashSet(), new[] { "VideoIntervals", "Subtitles" }.ToHashSet());
        }

        /// <summary>
        /// Turns the new database into the 2021 layout, with a collection, a stream and a track.
        /// </summary>
        private async Task Create2021Database(bool withTracks)
        {
            await InitializeDatabase();
            // Builds the 2021 layout. A __MigrationHistory table with an Initial entry replaces
            // MigrationHistories, and the 1.1 columns are dropped. FileCopyInfos and, optionally,
            // Tracks are created, and three indexes and two extra columns are added. One row each
            // goes into Collections, ACStreamStorages and ACTrackStorages, with
            // HasTemporaryInfoFiles set to 1 and Lufs set to -14.5.
            ExecuteSql(DbPath, @"DROP TABLE MigrationHistories;
ALTER TABLE VideoInfos DROP COLUMN VideoIntervals; ALTER TABLE VideoInfos DROP COLUMN Subtitles;
CREATE TABLE __MigrationHistory (MigrationId nvarchar(150) not null primary key);
INSERT INTO __MigrationHistory VALUES ('202101010000000_Initial');
CREATE TABLE FileCopyInfos (Id integer primary key);
" + (withTracks ? "CREATE TABLE Tracks (Id integer primary key);" : "") + @"
CREATE INDEX MediaFiles_IX_Collection_Id ON MediaFiles (Collection_Id);
CREATE INDEX MediaFiles_IX_Session_Id ON MediaFiles (Session_Id);
CREATE INDEX OtherFiles_IX_Collection_Id ON OtherFiles (Collection_Id);
ALTER TABLE Collections ADD COLUMN HasTemporaryInfoFiles bit not null default 0;
ALTER TABLE ACTrackStorages ADD COLUMN Lufs float not null default 0;
INSERT INTO Collections VALUES (5, 'DEV5', 'Phone', 50, 1);
INSERT INTO ACStreamStorages VALUES (7, X'00112233445566778899AABBCCDDEEFF', 'T7', 0, NULL, 1, NULL, 'Radio', NULL, 128, 1, 96);
INSERT INTO ACTrackStorages VALUES (9, 7, X'FFEEDDCCBBAA99887766554433221100', 'T9', 1, 2, 3, 4, 5, 6, 7, 8, -14.5);");
        }

        [Fact]
        public async Task Database2021IsBackedUpAndUpgraded()
        {
            // With the Tracks table present, the 2021 upgrade is expected to succeed.
            await Create2021Database(true);

            await InitializeDatabase();
            // Exactly one backup matching modb_*_2021.sqlite is written.
            Assert.Single(Directory.GetFiles(Backup, "modb_*_2021.sqlite"));
            Assert.Equal(new[] { "1.0", "1.1" }, History());
            // The upgrade drops the 2021-only columns, while the rows below keep their values, for
            // example collection 5 with ScanTimeTicks 50 and track 9 of stream 7.
            Assert.DoesNotContain("HasTemporaryInfoFiles", Query(DbPath, "SELECT name FROM pragma_table_info('Collections')"));
            Assert.DoesNotContain("Lufs", Query(DbPath, "SELECT name FROM pragma_table_info('ACTrackStorages')"));
            using (var db = new MoDb())
            {
                Collection collection = db.Collections.ToList().Single();
                Assert.Equal((5, "DEV5", "Phone", 50L), (collection.Id, collection.DeviceId, collection.Name, collection.ScanTimeTicks));
                ACStreamStorage stream = db.ACStreamStorages.ToList().Single();
                Assert.Equal((7, "Radio", 96), (stream.Id, stream.StationName, stream.EncBitrate));
                ACTrackStorage track = db.ACTrackStorages.ToList().Single();
                Assert.Equal((9, 7, 8), (track.Id, track.ACStreamStorageId, track.FadeEnd));
            }

            // the next new folder gets a new database, not a 2021 upgrade
            MoSettings.Instance.AppDataFolder = Directory.CreateDirectory(Path.Combine(AppDataFolder, "next")).FullName;
            await InitializeDatabase();
            Assert.Equal(new[] { "1.0", "1.1" }, History());
        }

        [Fact]
        public async Task FailedUpgradeLeavesTheDatabaseAsItWas()
        {
            // Without the Tracks table, the test expects the upgrade to fail.
            await Create2021Database(false);
            // Snapshot of every schema object's SQL, ordered by name, to compare after the failed
            // attempt.
            string layout = string.Join("\n", Query(DbPath, "SELECT sql FROM sqlite_master ORDER BY name"));

            // The awaited initialization does not throw, and both the schema and collection 5 must
            // be unchanged.
            await InitializeDatabase();
            Assert.Equal(layout, string.Join("\n", Query(DbPath, "SELECT sql FROM sqlite_master ORDER BY name")));
            Assert.Equal(new[] { "5" }, Query(DbPath, "SELECT Id FROM Collections"));
        }

        [Fact]
        public async Task PreviousVersionDataReplacesTheDatabase()
        {
            await InitializeDatabase();
            AddGenre("Jazz");
            // Directory.Delete throws if the folder is missing, so this relies on the first
            // initialization having created it; clearing it leaves only the replacement's backup.
            Directory.Delete(Backup, true);
            Directory.CreateDirectory(Path.Combine(AppDataFolder, "PreviousVersionData"));
            // An empty file named modb under PreviousVersionData is enough to make initialization
            // replace the database.
            File.WriteAllText(Path.Combine(AppDataFolder, "PreviousVersionData", "modb"), "");

            await InitializeDatabase();
            Assert.Empty(Genres());
            Assert.Equal(new[] { "1.0", "1.1" }, History());
            Assert.Equal(new[] { "Jazz" }, Query(Directory.GetFiles(Backup).Single(), "SELECT Name FROM Genres"));
        }

        [Fact]
        public async Task DatabaseWithoutHistoryIsReplaced()
        {
            // A database with a Genres table but no migration history is backed up and replaced,
            // just as with previous version data.
            ExecuteSql(DbPath, "CREATE TABLE Genres (Name nvarchar(256) not null primary key); INSERT INTO Genres VALUES ('Jazz');");

            await InitializeDatabase();
            Assert.Empty(Genres());
            Assert.Equal(new[] { "1.0", "1.1" }, History());
            Assert.Equal(new[] { "Jazz" }, Query(Directory.GetFiles(Backup).Single(), "SELECT Name FROM Genres"));
        }
    }
}
