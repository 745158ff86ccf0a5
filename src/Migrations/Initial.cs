/*
 * Builds the version 1.0 schema in one of two ways, chosen by a static flag that must be set
 * before Up runs. On a new database it creates every table from scratch, ending with
 * MigrationHistories. On an older database it drops retired tables, indexes and the old history
 * table, then rebuilds Collections, ACStreamStorages and ACTrackStorages with only the columns the
 * new-database path creates, so both paths leave those tables with the same layout. Every
 * statement goes through the base class's ExecuteSql, so it runs on the connection and inside the
 * transaction that Up opened.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;
using log4net;

namespace MediaManager.EF.Migrations
{
    public class Initial : DbMigration
    {
        /// <summary>
        /// Sorts before version 1.1, so GetNewMigrations runs it first: with a current version of
        /// 0.0 both migrations run, and with 1.0 only the later one does.
        /// </summary>
        public override Version Version => new Version( 1, 0 );

        /// <summary>
        /// Static, so one setting applies to every instance GetNewMigrations creates; it defaults
        /// to false, which selects CreateDatabase, and only this assembly can set it.
        /// </summary>
        public static bool ShouldMigrateFrom2021 { get; internal set; }

        /// <summary>
        /// Changes only the label that Up writes to the log; Version stays 1.0 on either path.
        /// </summary>
        public override string Name => ShouldMigrateFrom2021 ? "From 2021" : base.Name;

        protected override void OnUp()
        {
            if( ShouldMigrateFrom2021 )
                UpgradeFrom2021();
            else
                CreateDatabase();
        }

        /// <summary>
        /// Expects the older layout to be present: each DROP fails if its table or index is
        /// missing, and the exception leaves Up before Commit, so none of these steps is kept.
        /// </summary>
        private void UpgradeFrom2021()
        {
            // Its rows are not copied, so the MigrationHistories table created below starts empty.
            ExecuteSql( "DROP TABLE __MigrationHistory" );

            //removed tables
            ExecuteSql( "DROP TABLE FileCopyInfos" );
            ExecuteSql( "DROP TABLE Tracks" );

            //remove indexes on removed columns
            ExecuteSql( "DROP INDEX MediaFiles_IX_Collection_Id" );
            ExecuteSql( "DROP INDEX MediaFiles_IX_Session_Id" );
            ExecuteSql( "DROP INDEX OtherFiles_IX_Collection_Id" );

            //rename migration table
            ExecuteSql( @"CREATE TABLE ""MigrationHistories"" (
 ""Version"" nvarchar(16) not null
, ""Name"" nvarchar(128) null
, PRIMARY KEY(""Version""))" );

            //remove HasTemporaryInfoFiles from Collections (2022)
            //partial migration, in the real initial migration we would not have this column

            ExecuteSql( @"CREATE TABLE ""NEW_Collections"" (
  ""Id"" integer primary key autoincrement
, ""DeviceId"" nvarchar(2147483647) not null
, ""Name"" nvarchar(128) null
, ""ScanTimeTicks"" integer not null
)" );
            // Copying by an explicit column list leaves the dropped column behind and keeps each
            // Id, so Collection_Id values in MediaFiles and OtherFiles still line up after the
            // rename; AUTOINCREMENT then continues after the largest copied Id.
            ExecuteSql( "INSERT INTO NEW_Collections SELECT Id, DeviceId, Name, ScanTimeTicks FROM Collections;" );

            ExecuteSql( @"PRAGMA foreign_keys=""0""" );
            ExecuteSql( "DROP TABLE Collections" );
            ExecuteSql( "ALTER TABLE NEW_Collections RENAME TO Collections" );
            ExecuteSql( @"PRAGMA foreign_keys=""1""" );

            //remove FileCopyInfos completely (2022)
            //remove Tracks completely (2022)

            //remove Lufs from ACTrackStorages (2022)
            ExecuteSql( @"CREATE TABLE ""NEW_ACStreamStorages"" (
 ""Id"" integer primary key autoincrement
, ""StreamId"" uniqueidentifier not null
, ""TormeraID"" nvarchar(2147483647) null
, ""Hidden"" bit not null
, ""HiddenPath"" nvarchar(2147483647) null
, ""StreamType"" int not null
, ""ServerUid"" nvarchar(2147483647) null
, ""StationName"" nvarchar(2147483647) null
, ""MirrorUrl"" nvarchar(2147483647) null
, ""OriginalBitrate"" int not null
, ""Continuous"" bit not null
, ""EncBitrate"" int not null
)" );
            // Rebuilt with the same create, copy, drop and rename steps as Collections, the usual
            // SQLite way to remove a column; because INSERT has no column list, the SELECT must
            // name the twelve kept columns in the new table's order.
            ExecuteSql( "INSERT INTO NEW_ACStreamStorages SELECT Id, StreamId, TormeraID, Hidden, HiddenPath, StreamType, ServerUid, StationName, MirrorUrl, OriginalBitrate, Continuous, EncBitrate FROM ACStreamStorages;" );
            ExecuteSql( "DROP TABLE ACStreamStorages" );
            ExecuteSql( "ALTER TABLE NEW_ACStreamStorages RENAME TO ACStreamStorages" );

            ExecuteSql( @"CREATE TABLE ""NEW_ACTrackStorages"" (
 ""Id"" integer primary key autoincrement
, ""ACStreamStorageId"" int not null
, ""TrackId"" uniqueidentifier not null
, ""TormeraID"" nvarchar(2147483647) null
, ""BeginOffset"" integer not null
, ""EndOffset"" integer not null
, ""PreBuffBeginSize"" integer not null
, ""PreBuffEndSize"" integer not null
, ""PostBuffBeginSize"" integer not null
, ""PostBuffEndSize"" integer not null
, ""FadeBegin"" int not null
, ""FadeEnd"" int not null
)" );
            // Id and ACStreamStorageId are copied unchanged, and the stream rows above kept their
            // Ids, so each track row still refers to the same stream row.
            ExecuteSql( "INSERT INTO NEW_ACTrackStorages SELECT Id, ACStreamStorageId, TrackId, TormeraID, BeginOffset, EndOffset, PreBuffBeginSize, PreBuffEndSize, PostBuffBeginSize, PostBuffEndSize, FadeBegin, FadeEnd FROM ACTrackStorages;" );
            ExecuteSql( "DROP TABLE ACTrackStorages" );
            ExecuteSql( "ALTER TABLE NEW_ACTrackStorages RENAME TO ACTrackStorages" );
        }

        /// <summary>
        /// No foreign keys or secondary indexes are declared, so the order of these statements does
        /// not matter; if any one fails, Up's transaction rolls back all of them.
        /// </summary>
        private void CreateDatabase()
        {
            // The Ticks columns are integer, which SQLite stores as up to a 64-bit signed value,
            // wide enough for a .NET long.
            ExecuteSql( @"CREATE TABLE ""Collections"" (
  ""Id"" integer primary key autoincrement
, ""DeviceId"" nvarchar(2147483647) not null
, ""Name"" nvarchar(128) null
, ""ScanTimeTicks"" integer not null
)" );
            // SQLite does not enforce nvarchar lengths, so a Path longer than 256 characters is
            // still stored; Collection_Id and Session_Id are plain int columns that nothing in the
            // schema checks against other tables.
            ExecuteSql( @"CREATE TABLE ""MediaFiles"" (
  ""Id"" integer primary key autoincrement
, ""Path"" nvarchar(256) not null
, ""Genre"" nvarchar(64) null
, ""Artist"" nvarchar(256) null
, ""AlbumArtist"" nvarchar(256) null
, ""Album"" nvarchar(256) null
, ""PureTitle"" nvarchar(256) null
, ""TitleSuffix"" nvarchar(64) null
, ""MediaType"" int not null
, ""SourceType"" int not null
, ""TrackNumber"" int not null
, ""TrackCount"" int not null
, ""Year"" int not null
, ""Picture"" nvarchar(2147483647) null
, ""DurationTicks"" integer not null
, ""Bitrate"" int not null
, ""IsReviewed"" bit not null
, ""IsDuplicateVisible"" bit not null
, ""QualityScore"" int not null
, ""AutoloadResultRating"" float not null
, ""SourceName"" nvarchar(256) null
, ""SourceUrl"" nvarchar(256) null
, ""Width"" int not null
, ""Height"" int not null
, ""Lyrics"" nvarchar(2147483647) null
, ""SearchLinkId"" int not null
, ""ClipUid"" nvarchar(128) null
, ""AddedTimeTicks"" integer not null
, ""ScanTimeTicks"" integer not null
, ""ModifiedTimeTicks"" integer not null
, ""Size"" integer not null
, ""Hash"" nvarchar(128) null
, ""Flags"" int not null
, ""TemporaryStates"" int not null
, ""Collection_Id"" int not null
, ""Session_Id"" int null
)" );
            ExecuteSql( @"CREATE TABLE ""OtherFiles"" (
  ""Id"" integer primary key autoincrement
, ""Path"" nvarchar(256) not null
, ""AddedTimeTicks"" integer not null
, ""ScanTimeTicks"" integer not null
, ""ModifiedTimeTicks"" integer not null
, ""Size"" integer not null
, ""Hash"" nvarchar(128) null
, ""Flags"" int not null
, ""TemporaryStates"" int not null
, ""Collection_Id"" int not null
)" );
            // Name is the whole key, so each genre can be stored only once.
            ExecuteSql( @"CREATE TABLE ""Genres"" (
 ""Name"" nvarchar(256) not null
, PRIMARY KEY(""Name""))" );
            ExecuteSql( @"CREATE TABLE ""Artists"" (
 ""Name"" nvarchar(256) not null
, ""Uid"" nvarchar(128) null
, ""PicturePath"" nvarchar(256) null
, ""ExpirationTimeTicks"" integer not null
, PRIMARY KEY(""Name""))" );
            // Keyed on the pair Name and Artist, so one album name may appear once for each
            // artist; inserting the same pair again fails.
            ExecuteSql( @"CREATE TABLE ""Albums"" (
 ""Name"" nvarchar(256) not null
, ""Artist"" nvarchar(128) not null
, ""Uid"" nvarchar(128) null
, ""PicturePath"" nvarchar(256) null
, PRIMARY KEY(""Name"", ""Artist""))" );
            // Like the other detail tables below, it is keyed on MediaFileId alone, which allows
            // at most one row per media file.
            ExecuteSql( @"CREATE TABLE ""AutoripInfos"" (
 ""MediaFileId"" int not null
, ""StationName"" nvarchar(256) null
, ""StreamUid"" nvarchar(128) null
, ""BeginFading"" int not null
, ""EndFading"" int not null
, ""CutQuality"" int not null
, ""UiBeginMissingMillisec"" int not null
, ""UiEndMissingMillisec"" int not null
, ""IsLongStream"" bit not null
, ""IsJingle"" bit not null
, ""RecStartTimeUnix"" integer not null
, ""RecEndTimeUnix"" integer not null
, PRIMARY KEY(""MediaFileId""))" );
            ExecuteSql( @"CREATE TABLE ""ConvertInfos"" (
 ""MediaFileId"" int not null
, ""IsInplaceConversion"" bit not null
, ""SourcePath"" nvarchar(256) null
, ""ProfileName"" nvarchar(64) null
, ""ConversionResult"" int not null
, ""ConversionQualityPercent"" float not null
, ""ConversionToolTip"" nvarchar(256) null
, ""OriginalFileHasVideo"" bit not null
, ""OriginalFilesIsProtected"" bit not null
, PRIMARY KEY(""MediaFileId""))" );
            ExecuteSql( @"CREATE TABLE ""ConvertQualityInfos"" (
 ""MediaFileId"" int not null
, ""IsAutomatic"" bit not null
, ""IsHalveSizeUsed"" bit not null
, ""RecordingMethod"" int not null
, ""CaptureErrorPass1"" integer not null
, ""CaptureErrorPass2"" integer not null
, ""CaptureErrorPass3"" integer not null
, ""CaptureErrorPass4"" integer not null
, ""EstimatedDropped"" integer not null
, ""Corrected"" integer not null
, ""Delivered"" integer not null
, PRIMARY KEY(""MediaFileId""))" );
            ExecuteSql( @"CREATE TABLE ""FingerprintCutInfos"" (
 ""MediaFileId"" int not null
, ""IdBegin"" int not null
, ""IdEnd"" int not null
, ""InternalOffset"" int not null
, ""MissedBeginMsec"" int not null
, ""MissedEndMsec"" int not null
, ""OffsetStartMsec"" int not null
, ""OffsetEndMsec"" int not null
, PRIMARY KEY(""MediaFileId""))" );
            ExecuteSql( @"CREATE TABLE ""MusicSearchInfos"" (
 ""MediaFileId"" int not null
, ""IsSubjectToCopyright"" bit not null
, ""IsCriticalCopyright"" bit not null
, ""PluginName"" nvarchar(64) null
, ""UniqueIdInSource"" nvarchar(64) null
, ""ResultXml"" nvarchar(2147483647) null
, ""SearchRating"" int not null
, ""InterpretAsAudio"" bit not null
, PRIMARY KEY(""MediaFileId""))" );
            ExecuteSql( @"CREATE TABLE ""VideoInfos"" (
 ""MediaFileId"" int not null
, ""IsTaggingRequired"" bit not null
, ""BrowserTitle"" nvarchar(256) null
, ""MovieNameQuality"" int not null
, ""TvSeasonNumber"" int not null
, ""TvEpisodeNumber"" int not null
, ""TvNetworkName"" nvarchar(256) null
, ""Directors"" nvarchar(256) null
, ""Producers"" nvarchar(256) null
, ""Actors"" nvarchar(256) null
, ""Writers"" nvarchar(256) null
, ""ProductionCompany"" nvarchar(256) null
, ""Countries"" nvarchar(256) null
, PRIMARY KEY(""MediaFileId""))" );
            ExecuteSql( @"CREATE TABLE ""Sessions"" (
 ""Id""  integer constraint ""PK_Sessions_50037c57"" primary key autoincrement
, ""Name"" nvarchar(128) not null
, ""SourceType"" int not null
, ""StartTimeTicks"" integer not null
, ""EndTimeTicks"" integer not null
)" );
            // Has exactly the columns of the table that UpgradeFrom2021 rebuilds, so later
            // migrations can treat both paths alike.
            ExecuteSql( @"CREATE TABLE ""ACStreamStorages"" (
 ""Id""  integer primary key autoincrement
, ""StreamId"" uniqueidentifier not null
, ""TormeraID"" nvarchar(2147483647) null
, ""Hidden"" bit not null
, ""HiddenPath"" nvarchar(2147483647) null
, ""StreamType"" int not null
, ""ServerUid"" nvarchar(2147483647) null
, ""StationName"" nvarchar(2147483647) null
, ""MirrorUrl"" nvarchar(2147483647) null
, ""OriginalBitrate"" int not null
, ""Continuous"" bit not null
, ""EncBitrate"" int not null
)" );
            ExecuteSql( @"CREATE TABLE ""ACTrackStorages"" (
 ""Id""  integer primary key autoincrement
, ""ACStreamStorageId"" int not null
, ""TrackId"" uniqueidentifier not null
, ""TormeraID"" nvarchar(2147483647) null
, ""BeginOffset"" integer not null
, ""EndOffset"" integer not null
, ""PreBuffBeginSize"" integer not null
, ""PreBuffEndSize"" integer not null
, ""PostBuffBeginSize"" integer not null
, ""PostBuffEndSize"" integer not null
, ""FadeBegin"" int not null
, ""FadeEnd"" int not null
)" );
            // Created last and left empty; this migration writes no row into it.
            ExecuteSql( @"CREATE TABLE ""MigrationHistories"" (
 ""Version"" nvarchar(16) not null
, ""Name"" nvarchar(128) null
, PRIMARY KEY(""Version""))" );
        }

        protected override void OnDown()
        {
        }
    }
}
