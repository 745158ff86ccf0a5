/*
 * Tests the import of an old-format media database: each test writes a database with a fixed set
 * of rows via ExecuteSql, runs OldDataImporter and checks the collections, sessions, share ids and
 * media files it keeps in static lists. The constructor clears that shared static state first, so
 * each test starts empty.
 */
using System;
using System.IO;
using System.Linq;
using MediaManager.Model;
using Xunit;

namespace MediaManager.EF.Tests
{
    public class OldDataImporterTests : AppDataFolderTest
    {
        public OldDataImporterTests()
        {
            // xUnit builds a new instance per test, so this runs before each test and stops lists
            // left by an earlier import from changing the counts.
            OldDataImporter.CleanUp();
        }

        /// <summary>
        /// An old-format database: a local and a device collection, a session without name, a file
        /// with FT_PARAMS lines, a video with a picture URL, a file that is neither audio nor video
        /// and one whose collection is unknown.
        /// </summary>
        private static void CreateOldDatabase(string file)
        {
            // The previous-version test puts the database in a PreviousVersionData folder that
            // does not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // FT_PARAMS holds key:value lines joined by CR LF; file 12 has flags 4 and file 13
            // points at collection LOST, which COLL_T lacks.
            ExecuteSql(file, @"CREATE TABLE COLL_T (CT_ID text, CT_COLL_ID text);
CREATE TABLE SESSION_T (ST_ID integer, ST_NAME text, ST_SOURCE integer, ST_START_TIME integer, ST_END_TIME integer);
CREATE TABLE SHARE_T (SH_PEER text, SH_SHARE_ID text);
CREATE TABLE FILE_T (FT_ID integer, FT_PATH text, FT_FLAGS integer, FT_COLL_ID text, FT_SESSION integer, FT_GENRE text, FT_ARTIST text,
 FT_ALBUM_ARTISTS text, FT_ALBUM text, FT_PURE_TITLE text, FT_TITLE_SUFFIX text, FT_TRACK_NUMBER text, FT_YEAR text, FT_LYRICS text,
 FT_TORMERA_ID text, FT_SOURCE_NAME text, FT_SOURCE_URL text, FT_CLIP_UID text, FT_LINK_ID text, FT_PICTURE_PATH text, FT_PARAMS text,
 FT_SOURCE integer default 0, FT_MEDIA_TYPE integer default 0, FT_QUALITY_SCORE integer default 0, FT_AUTOLOAD_RATING float default 0,
 FT_REVIEWED bool default 0, FT_DUPLICATE_USER_VISIBLE bool default 0, FT_SIZE integer default 0, FT_DURATION integer default 0,
 FT_BITRATE integer default 0, FT_WIDTH integer default 0, FT_HEIGHT integer default 0, FT_MOVIE_ACTORS text, FT_MOVIE_DIRECTORS text,
 FT_MOVIE_PRODUCERS text, FT_MOVIE_WRITERS text, FT_MOVIE_STUDIO text, FT_TV_SEASON_NUMBER text, FT_TV_EPISODE_NUMBER text,
 FT_TV_NETWORK_NAME text, FT_COUNTRIES text);
INSERT INTO COLL_T VALUES ('1', ''), ('2', 'DEV2');
INSERT INTO SESSION_T VALUES (1, 'Morning', 3, 100, 200), (2, NULL, 0, 0, 0);
INSERT INTO SHARE_T VALUES ('peer', 'share');
INSERT INTO FILE_T (FT_ID, FT_PATH, FT_FLAGS, FT_COLL_ID, FT_SESSION, FT_GENRE, FT_TRACK_NUMBER, FT_YEAR, FT_TORMERA_ID, FT_PARAMS,
 FT_SOURCE, FT_AUTOLOAD_RATING, FT_REVIEWED, FT_DURATION, FT_BITRATE)
 VALUES (10, '\\server\music\a.mp3', 1, '', 1, 'Jazz', '3/12', '1999', '20200102030405-7', '0:T1' || char(13, 10) || '5:MP3 high' || char(13, 10) ||
 '48:http://pictures/a.jpg' || char(13, 10) || '28:2' || char(13, 10) || '40:1600000000' || char(13, 10) || '44:4', 2, 0.5, 1, 180000, 192000);
INSERT INTO FILE_T (FT_ID, FT_PATH, FT_FLAGS, FT_COLL_ID, FT_SESSION, FT_PICTURE_PATH, FT_TV_SEASON_NUMBER)
 VALUES (11, 'b.mp4', 2, 'DEV2', 2, 'http://pictures/b.jpg', '2'), (12, 'c.txt', 4, '', 1, NULL, NULL), (13, 'd.mp3', 1, 'LOST', 1, NULL, NULL);");
        }

        [Fact]
        public void OldDataIsRead()
        {
            // Here the database sits directly in the app data folder as "modb".
            CreateOldDatabase(Path.Combine(AppDataFolder, "modb"));

            OldDataImporter.ImportOldData();
            Assert.Equal("share", OldDataImporter.ShareIds["peer"]);
            // The empty CT_COLL_ID of collection 1 comes back as device id "PC", and collection 2
            // keeps "DEV2".
            Assert.Equal(new[] { (1, "PC"), (2, "DEV2") }, OldDataImporter.Collections.Select(c => (c.Id, c.DeviceId)));
            Assert.Equal("PC", OldDataImporter.Collections[0].Name);
            // Session 2 has a NULL name and is given "Unknown Session".
            Assert.Equal(new[] { "Morning", "Unknown Session" }, OldDataImporter.Sessions.Select(s => s.Name));
            // Only files 10 and 11 remain, so the flag-4 text file and the file with the unknown
            // collection are both dropped.
            Assert.Equal(new[] { 10, 11 }, OldDataImporter.MediaFiles.Select(f => f.Id));

            MediaFile audio = OldDataImporter.MediaFiles[0];
            // The leading "\\server\" is cut from the path, "3/12" gives track 3, and bitrate
            // 192000 is stored as 192.
            Assert.Equal(("music\\a.mp3", "Jazz", 3, 1999, 0.5, true, 192), (audio.Path, audio.Genre, audio.TrackNumber, audio.Year, audio.AutoloadResultRating, audio.IsReviewed, audio.Bitrate));
            // The first 14 digits of "20200102030405-7" give the added time, 180000 ms becomes
            // three minutes, and FT_SOURCE 2 becomes the source type.
            Assert.Equal((new DateTime(2020, 1, 2, 3, 4, 5), TimeSpan.FromMinutes(3), 2), (audio.AddedTime, audio.Duration, (int)audio.SourceType));
            Assert.Equal(("PC", "Morning"), (audio.Collection.DeviceId, audio.Session.Name));
            // This URL comes from the FT_PARAMS line with key 48.
            Assert.Equal(new[] { "http://pictures/a.jpg" }, audio.PictureNames);
            // The values come from the FT_PARAMS lines with keys 5, 28, 40 and 44.
            Assert.Equal(("MP3 high", 2, 1600000000L, 4), (audio.Convert.ProfileName, (int)audio.Autorip.CutQuality, audio.Autorip.RecStartTimeUnix, audio.MusicSearch.SearchRating));

            MediaFile video = OldDataImporter.MediaFiles[1];
            // The text "2" in FT_TV_SEASON_NUMBER is stored as the number 2.
            Assert.Equal(("DEV2", "Unknown Session", 2), (video.Collection.DeviceId, video.Session.Name, video.Video.TvSeasonNumber));
            // For this file the URL comes from the FT_PICTURE_PATH column, not from FT_PARAMS.
            Assert.Equal(new[] { "http://pictures/b.jpg" }, video.PictureNames);
        }

        [Fact]
        public void PreviousVersionDataIsReadAndMovedToBackup()
        {
            string previousVersionData = Path.Combine(AppDataFolder, "PreviousVersionData");
            CreateOldDatabase(Path.Combine(previousVersionData, "modb"));
            Assert.True(OldDataImporter.ShouldImportDataFromPreviousVersion());

            // Each table yields two kept rows: two collections, two sessions and files 10 and 11.
            OldDataImporter.ImportOldDataFromPreviousVersion();
            Assert.Equal((2, 2, 2), (OldDataImporter.Collections.Count, OldDataImporter.Sessions.Count, OldDataImporter.MediaFiles.Count));
            Assert.False(Directory.Exists(previousVersionData));
            // The import moves the database into the backup folder under a name starting with
            // "modb_", and its share row can still be read there.
            Assert.Equal(new[] { "share" }, Query(Directory.GetFiles(Path.Combine(AppDataFolder, "backup"), "modb_*").Single(), "SELECT SH_SHARE_ID FROM SHARE_T"));

            // CleanUp empties the static lists that the import filled.
            OldDataImporter.CleanUp();
            Assert.Empty(OldDataImporter.MediaFiles);
        }
    }
}
