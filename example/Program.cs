/*
 * Creates the app data folder named by the first argument and sets up logging. It then loads old
 * data and waits for the database to finish initializing before opening a MoDb. Each further
 * argument is stored as a genre, and the program prints all genres and the migration history.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using log4net.Config;
using ManagedConfig;
using MediaManager.EF;
using MediaManager.EF.Migrations;
using MediaManager.Model;

namespace MediaManager.EF.Example
{
    public static class Program
    {
        public static async Task Main(string[] args)
        {
            // Directory.CreateDirectory also returns a folder that already exists, so a second run
            // reuses its database.
            MoSettings.Instance.AppDataFolder = Directory.CreateDirectory(args[0]).FullName;
            BasicConfigurator.Configure(LogManager.GetRepository(typeof(MoDb).Assembly));

            OldDataImporter.ImportOldDataFromPreviousVersion();
            OldDataImporter.ImportOldData();
            Console.WriteLine($"Old data: {OldDataImporter.Collections.Count} collections, {OldDataImporter.Sessions.Count} sessions, {OldDataImporter.MediaFiles.Count} media files");

            MoDb.InitializeEF();
            await MoDb.AwaitInitialization();
            using (var db = new MoDb())
            {
                var storedNames = db.Genres.ToList().Select(g => g.Name);
                // Distinct and Except skip repeated arguments and names already stored; for
                // example, "Jazz Jazz Rock" with Jazz stored adds only Rock.
                db.Genres.AddRange(args.Skip(1).Distinct().Except(storedNames).Select(name => new Genre { Name = name }).ToList());
                db.SaveChanges();
                foreach (Genre genre in db.Genres.ToList())
                    Console.WriteLine("Genre: " + genre.Name);
                foreach (MigrationHistory migration in db.MigrationHistories.ToList())
                    Console.WriteLine($"Migration: {migration.VersionText} {migration.Name}");
            }
        }
    }
}
