/*
 * Adds VideoIntervals and Subtitles to VideoInfos as version 1.1, so it runs after 1.0 creates
 * that table; the columns have no declared type, and existing rows hold NULL in them.
 */
using System;

namespace MediaManager.EF.Migrations
{
    public class SubtitlesAndVideoIntervals : DbMigration
    {
        public override Version Version => new Version( 1, 1 );

        protected override void OnUp()
        {
            ExecuteSql( @"ALTER TABLE ""VideoInfos"" ADD COLUMN ""VideoIntervals"";" );
            ExecuteSql( @"ALTER TABLE ""VideoInfos"" ADD COLUMN ""Subtitles"";" );
        }

        protected override void OnDown()
        {
        }
    }
}
