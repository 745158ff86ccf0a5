/*
 * Wraps a SQLite connection and owns every DbSet<> property declared on the runtime type,
 * including subclasses. The constructor creates each set by reflection, passing itself, and
 * records it in AllDbSets so that SaveChanges can flush the sets in declaration order.
 * RunMigrations finds the highest recorded migration version, runs the migrations returned for it
 * and appends them to MigrationHistories. Dispose closes the wrapped connection.
 */
using MediaManager.EF.Migrations;
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;

namespace MediaManager.EF
{
    public class DbContext : IDisposable
    {
        public SQLiteConnection Connection { get; }

        protected List<IDbSet> AllDbSets { get; } = new List<IDbSet>();

        public DbContext(SQLiteConnection connection)
        {
            foreach (PropertyInfo p in GetType().GetProperties().Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>)).ToList())
            {
                // Uses the first non-public instance constructor, which for DbSet is the internal
                // one taking this context.
                IDbSet dbSet = p.PropertyType.GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance).First().Invoke(new object[] { this }) as IDbSet;
                p.SetValue(this, dbSet);
                AllDbSets.Add(dbSet);
            }
            Connection = connection;
        }

        public DbSet<MigrationHistory> MigrationHistories { get; set; }

        public void SaveChanges()
        {
            AllDbSets.ForEach(s => s.SaveChanges());
        }

        public void Dispose()
        {
            Connection.Dispose();
        }

        public void RunMigrations(bool newDataBase)
        {
            try
            {
                DbSet<MigrationHistory> migrations = MigrationHistories;
                // Histories 1.0 and 1.2 give 1.2; an empty history gives null from LastOrDefault,
                // so the default Version 0.0 is used.
                Version maxMigration = newDataBase ? new Version() : migrations.ToList().OrderBy(m => m.Version).LastOrDefault()?.Version ?? new Version();
                List<DbMigration> newMigrations = DbMigration.GetNewMigrations(this, maxMigration);

                if (newMigrations.Count == 0)
                    return;

                // Execute the new migration(s)
                newMigrations.ForEach(m => m.Up());

                // The (last) migration worked, so save the new migration in the history
                migrations.AddRange(newMigrations.Select(m => new MigrationHistory { Name = m.Name, VersionText = m.Version.ToString(2) }));
                ((IDbSet)migrations).SaveChanges();
            }
            catch (Exception)
            {
                LogHelper.Logger.Info("Database: No migration history was found -> run all migrations");
                // The caller still receives the original exception after it is logged.
                throw;
            }
        }
    }
}
