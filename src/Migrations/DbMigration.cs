/*
 * Base for schema steps. GetNewMigrations finds every concrete subclass by reflection, keeps those
 * newer than the current version and sorts them in ascending order, then the caller runs Up on
 * each. Up opens the context's connection, runs OnUp in one transaction, and closes the connection
 * even when OnUp fails.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using log4net;

namespace MediaManager.EF.Migrations
{
    public abstract class DbMigration
    {
        public abstract Version Version { get; }

        public DbContext Context { get; set; }

        public SQLiteConnection Connection => Context.Connection;

        public virtual string Name => GetType().Name;

        public static List<DbMigration> GetNewMigrations( DbContext context, Version currentVersion )
        {
            // Activator needs a parameterless constructor on each subclass. Example: with a
            // current version of 1.0, only the 1.1 migration passes the filter.
            var newMigrations = Assembly.GetExecutingAssembly().GetTypes()
                .Where( t => !t.IsAbstract && typeof (DbMigration).IsAssignableFrom( t ) )
                .Select( t => Activator.CreateInstance( t ) as DbMigration )
                .Where( m => m.Version > currentVersion )
                .OrderBy( m => m.Version ).ToList();
            newMigrations.ForEach( m => m.Context = context );
            return newMigrations;
        }

        public void Up()
        {
            LogHelper.Logger.Info( $"Database: Running up migration {Version} ({Name})" );

            Connection.Open();
            try
            {
                // Disposing the transaction without Commit rolls it back, so an exception from
                // OnUp leaves the database as it was.
                using( var t = Connection.BeginTransaction() )
                {
                    OnUp();
                    t.Commit();
                }
            } finally
            {
                Connection.Close();
            }
        }

        public void Down()
        {
            LogHelper.Logger.Info( $"Database: Running down migration {Version} ({GetType().Name})" );

            OnDown();
        }

        protected abstract void OnUp();

        protected abstract void OnDown();

        /// <summary>
        /// Relies on Up having opened Connection; commands created on it share the transaction Up
        /// began.
        /// </summary>
        protected void ExecuteSql( string commandText )
        {
            using( var cmd = Connection.CreateCommand() )
            {
                cmd.CommandText = commandText;
                cmd.ExecuteNonQuery();
            }
        }
    }
}
