/*
 * Reads a legacy SQLite file named modb into static in-memory lists of collections, sessions,
 * media files and a share-id map. The in-memory data is then kept for later use.
 * ImportOldDataFromPreviousVersion reads the file from the PreviousVersionData folder, then moves
 * it to backup and deletes it. ImportOldData reads a modb file directly in the app data folder and
 * does this at most once per process. Both paths share OnImportOldData, which loads the COLL_T,
 * SESSION_T, SHARE_T and FILE_T tables and builds each media file with CreateMediaFile.
 * CreateMediaFile decodes the FT_PARAMS text through ETormeraParam. HasData blocks repeated
 * imports until CleanUp clears the lists.
 */
using MediaManager.Config;
using MediaManager.Utils;
using ManagedConfig;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace MediaManager.EF
{
    public static class OldDataImporter
    {
        /// <summary>
        /// Set by ImportOldData before its attempt, so a failed attempt is not retried; nothing
        /// else reads it or resets it.
        /// </summary>
        private static bool oldDataImported;
        /// <summary>
        /// Becomes true as soon as an old file exists, before any table is read, so it stays true
        /// even if reading throws afterwards.
        /// </summary>
        public static bool HasData { get; private set; }

        /// <summary>
        /// Keyed by the SH_PEER value; when a peer appears twice, the later row's share id replaces
        /// the earlier one.
        /// </summary>
        public static Dictionary<string, string> ShareIds { get; } = new Dictionary<string, string>();
        public static List<Model.Collection> Collections { get; } = new List<Model.Collection>();
        public static List<Model.Session> Sessions { get; } = new List<Model.Session>();
        public static List<Model.MediaFile> MediaFiles { get; } = new List<Model.MediaFile>();

        //FT params constants
        enum ETormeraParam
        {
            /// <summary>
            /// Values come from member position starting at 0 and must match the number at the
            /// start of each FT_PARAMS line, so members must not be reordered; the parser drops
            /// number 0, so TormeraID is never looked up.
            /// </summary>
            TormeraID,									//#0
		    Source,										//#1
		    CaptureURL_NotUsed,							//#2
		    ConvertIsInplaceConvertion,					//#3
		    ConvertSourcePath,							//#4
		    ConvertProfileName,							//#5
		    ConvertConversionResult,					//#6
		    ConvertPercent,								//#7
		    ConvertToolTip,								//#8
		    ConvertOriginalFileHasVideo,				//#9
		    ConvertOriginalFilesIsProtected,			//#10
		    ConvertQIAutomatic,							//#11
		    ConvertQIHalveSizeUsed,						//#12
		    ConvertQIRecordingMethod,					//#13
		    ConvertQICaptureErrorPass1,					//#14
		    ConvertQICaptureErrorPass2,					//#15
		    ConvertQICaptureErrorPass3,					//#16
		    ConvertQICaptureErrorPass4,					//#17
		    ConvertQIEstimatedDropped,					//#18
		    ConvertQICorrected,							//#19
		    ConvertQIDelivered,							//#20
		    AutoripStationName,							//#21
		    AutoripStationPage_NotUsed,					//#22
		    AutoripStationID_NotUsed,					//#23
		    AutoripPreBufPos_NotUsed,					//#24
		    AutoripPostBufPos_NotUsed,					//#25
		    AutoripBeginFading,							//#26
		    AutoripEndFading,							//#27
		    AutoripCutQuality,							//#28
		    AutoripBeginMissingMillisec,				//#29
		    AutoripEndMissingMillisec,					//#30
		    AutoripLongStream,							//#31
		    MusicSearchPluginURL_NotUsed,				//#32
		    MusicSearchSubjectToCopyrigth,				//#33
		    MusicSearchCriticalCopyright,				//#34
		    MusicSearchClipUID,							//#35
		    MusicSearchPluginName,						//#36
		    PodcastURL_NotUsed,							//#37
		    MediaFileType_NotUsed,						//#38
		    MusicSearchResultXML,						//#39
		    AutoripRecStartTime,						//#40
		    AutoripRecEndTime,							//#41
		    AutoripIsJingle,							//#42
		    StreamRecoderLongStream,					//#43
		    MusicSearchRating,							//#44
		    TaggingRequired,							//#45
		    BrowserTitle,								//#46
		    MovieNameQuality,							//#47
		    PictureUrl,									//#48
		    MusicSearchResultVideoDownloadedAsAudio,		//#49
		    AutoripStreamUID,							//#50

        };
        private static string OldFilePath
        {
            // For example, AppDataFolder\PreviousVersionData\modb, which is a file with no
            // extension.
            get { return Path.Combine(MoSettings.Instance.AppDataFolder, "PreviousVersionData", "modb"); }
        }
        public static bool ShouldImportDataFromPreviousVersion()
        {
            return File.Exists(OldFilePath);
        }
        /// <summary>
        /// Import old data from PreviousVersionData folder. Should be called before MoDb.InitializeEF.
        /// </summary>
        public static void ImportOldDataFromPreviousVersion()
        {
            // HasData also blocks this path after a successful ImportOldData, until CleanUp resets
            // it.
            if (HasData || !ShouldImportDataFromPreviousVersion())
                return;
            try
            {
                var oldFileInfo = new FileInfo(OldFilePath);
                // The backup and deletion below run only after the read succeeds; if it throws,
                // the old file stays in place and the error is logged.
                OnImportOldData(oldFileInfo.FullName);
                //backup old data
                Directory.CreateDirectory(Path.Combine(MoSettings.Instance.AppDataFolder, "backup"));
                oldFileInfo.CopyTo(Path.Combine(MoSettings.Instance.AppDataFolder, "backup", $"modb_{DateTime.Now:yyyyMMdd HHmmss}"));
                oldFileInfo.Delete();
                // Counts only files; if subfolders remain, the non-recursive Directory.Delete
                // throws into the catch after the import has already finished.
                if(oldFileInfo.Directory.GetFiles().Length == 0)
                    oldFileInfo.Directory.Delete();
            }
            catch (Exception x)
            {
                log4net.LogManager.GetLogger(typeof(MoDb)).Error("Cannot import old data", x);
            }
        }
        /// <summary>
        /// Older MM versions have the data stored in mediaOrganizer's 'modb' SQLite database.
        /// If an old data base is detected, its collections, sessions and files are read into memory.
        /// </summary>
        public static void ImportOldData()
        {
            if (HasData || oldDataImported)
                return;
            // Set before the try so that an error is logged only once and never retried.
            oldDataImported = true;
            try
            {
                // Reads modb directly in the app data folder, and this file is neither backed up
                // nor deleted.
                OnImportOldData(Path.Combine(MoSettings.Instance.AppDataFolder, "modb"));
            }
            catch (Exception x)
            {
                log4net.LogManager.GetLogger(typeof(MoDb)).Error("Cannot import old data", x);
            }
        }
        private static void OnImportOldData(string oldFile)
        {
            if (!File.Exists(oldFile))
                return;
            HasData = true;
            var collRows = new DataTable();
            var sessionRows = new DataTable();
            var shareIdRows = new DataTable();
            var fileRows = new DataTable();
            // A single adapter is reused by changing CommandText between Fill calls; Fill opens
            // the closed connection itself and closes it again.
            using (var con = new SQLiteConnection($"Data Source='{oldFile}'"))
            using (var cmd = new SQLiteCommand(con))
            using (var da = new SQLiteDataAdapter(cmd))
            {
                cmd.CommandText = "select * from COLL_T";
                da.Fill(collRows);
                cmd.CommandText = "select * from SESSION_T";
                da.Fill(sessionRows);
                cmd.CommandText = "select * from SHARE_T";
                da.Fill(shareIdRows);
                cmd.CommandText = "select * from FILE_T";
                da.Fill(fileRows);
            }
            MediaManagerConfig.Instance.ShareId = "";
            foreach (DataRow shareId in shareIdRows.Rows)
                ShareIds[shareId["SH_PEER"] as string] = shareId["SH_SHARE_ID"] as string;
            foreach (DataRow collRow in collRows.Rows)
            {
                var m = new Model.Collection()
                {
                    Id = GetInt(collRow["CT_ID"] as string),
                    DeviceId = collRow["CT_COLL_ID"] as string
                };
                Collections.Add(m);
            }
            foreach (DataRow sessionRow in sessionRows.Rows)
            {
                var s = new Model.Session()
                {
                    Id = (int)(long)sessionRow["ST_ID"],
                    Name = sessionRow["ST_NAME"] as string,
                    SourceType = (TormeraItems.SourceType)(long)sessionRow["ST_SOURCE"],
                    StartTimeTicks = (long)sessionRow["ST_START_TIME"],
                    EndTimeTicks = (long)sessionRow["ST_END_TIME"]
                };
                // Empty or missing names fall back to a fixed placeholder.
                if(string.IsNullOrEmpty(s.Name))
                    s.Name = "Unknown Session";
                Sessions.Add(s);
            }
            // Two collections with the same DeviceId make ToDictionary throw, which ends the
            // import before any file is read.
            var collsByDeviceId = Collections.ToDictionary(c => c.DeviceId, c => c);
            foreach (DataRow fileRow in fileRows.Rows)
            {
                // Unlike sessions, each file row is isolated, so a bad row is logged and skipped
                // while the rest continue.
                try
                {
                    var f = CreateMediaFile(fileRow);
                    if (f == null)
                        continue;
                    // A FT_COLL_ID with no matching collection throws KeyNotFoundException, and
                    // that row is skipped.
                    f.Collection = collsByDeviceId[fileRow["FT_COLL_ID"] as string];
                    MediaFiles.Add(f);
                }
                catch (Exception x)
                {
                    MoDb.Logger.Warn($"Cannot import file with local id '{fileRow["FT_ID"]}' from old data base. The file will be skipped. Error: {ExceptionHelper.GetExceptionMessage(x, true)}");
                }
            }
            // Runs after the file loop, which has already linked files to this collection under
            // its original empty id.
            var localColl = Collections.FirstOrDefault(c => string.IsNullOrEmpty(c.DeviceId));
            if (localColl != null)
                localColl.Name = localColl.DeviceId = "PC";
        }
        private static MediaManager.Model.MediaFile CreateMediaFile(DataRow row)
        {
            Model.FlagTypes flags = (Model.FlagTypes)(long)row["FT_FLAGS"];
            // Rows with neither the Video nor the Audio flag return null, and the caller skips
            // them.
            if (!flags.HasFlag(Model.FlagTypes.Video) && !flags.HasFlag(Model.FlagTypes.Audio))
                return null;
            var f = new Model.MediaFile
            {
                Id = (int)(long)row["FT_ID"],
                Path = AdjustPath(row["FT_PATH"] as string),
                Genre = row["FT_GENRE"] as string,
                Artist = row["FT_ARTIST"] as string,
                AlbumArtist = row["FT_ALBUM_ARTISTS"] as string,
                Album = row["FT_ALBUM"] as string,
                PureTitle = row["FT_PURE_TITLE"] as string,
                TitleSuffix = row["FT_TITLE_SUFFIX"] as string,
                TrackNumber = GetInt((row["FT_TRACK_NUMBER"] as string)?.Split('/').FirstOrDefault()),
                Year = GetInt(row["FT_YEAR"] as string),
                Lyrics = row["FT_LYRICS"] as string,
                AddedTime = MediaManager.Utils.TormeraIdGenerator.ParseTormeraId(row["FT_TORMERA_ID"] as string),
                SourceName = row["FT_SOURCE_NAME"] as string,
                SourceUrl = row["FT_SOURCE_URL"] as string,
                ClipUid = row["FT_CLIP_UID"] as string,
                SearchLinkId = GetInt(row["FT_LINK_ID"] as string),
                SourceType = MediaManager.Utils.DataConverter.IntToSourceType((int)(long)row["FT_SOURCE"]),
                MediaType = (Model.MediaTypes)(long)row["FT_MEDIA_TYPE"],
                QualityScore = (int)(long)row["FT_QUALITY_SCORE"],
                AutoloadResultRating = (double)row["FT_AUTOLOAD_RATING"],
                IsReviewed = (bool)row["FT_REVIEWED"],
                IsDuplicateVisible = (bool)row["FT_DUPLICATE_USER_VISIBLE"],
                Size = (long)row["FT_SIZE"],
                Duration = TimeSpan.FromMilliseconds((int)(long)row["FT_DURATION"]),
                Bitrate = (int)(long)row["FT_BITRATE"] / 1000,
                Flags = flags,
                Width = (int)(long)row["FT_WIDTH"],
                Height = (int)(long)row["FT_HEIGHT"],
                Session = Sessions.FirstOrDefault(s => s.Id == (int)(long)row["FT_SESSION"])
            };
            var v = f.Video;
            v.Actors = row["FT_MOVIE_ACTORS"] as string;
            v.Directors = row["FT_MOVIE_DIRECTORS"] as string;
            v.Producers = row["FT_MOVIE_PRODUCERS"] as string;
            v.Writers = row["FT_MOVIE_WRITERS"] as string;
            v.ProductionCompany = row["FT_MOVIE_STUDIO"] as string;
            v.TvSeasonNumber = GetInt(row["FT_TV_SEASON_NUMBER"] as string);
            v.TvEpisodeNumber = GetInt(row["FT_TV_EPISODE_NUMBER"] as string);
            v.TvNetworkName = row["FT_TV_NETWORK_NAME"] as string;
            v.Countries = row["FT_COUNTRIES"] as string;
            string pictureName = row["FT_PICTURE_PATH"] as string;
            if (!string.IsNullOrEmpty(pictureName))
            {
                // A value starting with "http" is kept as is; a local path is kept only if that
                // file still exists, otherwise no picture is set.
                if (pictureName.StartsWith("http"))
                    f.PictureNamesJoined = pictureName;
                else if (File.Exists(pictureName))
                    f.PictureNamesJoined = MediaManager.Utils.FileUtils.getPictureNameTag(pictureName, false);
            }

            //params
            Regex paramsRegex = new Regex(@"^(\d+):(.*)$");
            // Splits on both \r and \n and drops empty pieces; each line must be number:value. For
            // example, "21:Radio X\r\n28:2" gives StationName "Radio X" and cut quality 2. The
            // value is everything after the first colon, so "8:a:b" gives "a:b". Numbers that are
            // 0, cannot be parsed or do not fit in an int become 0 and are dropped. A repeated
            // number makes ToDictionary throw, so the row is skipped.
            var ftParams = (row["FT_PARAMS"] as string)?.Split("\r\n".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Where(p => paramsRegex.IsMatch(p)).Select(p => paramsRegex.Match(p)).Where(m => GetInt(m.Groups[1].Value) > 0).ToDictionary(m => (ETormeraParam)GetInt(m.Groups[1].Value), m => m.Groups[2].Value);
            if (ftParams == null || ftParams.Count == 0)
                return f;
            // The PictureUrl param is used only if the FT_PICTURE_PATH column set no picture.
            if (f.PictureNames.Count == 0)
            {
                string pictureUrl = ftGetParam(ETormeraParam.PictureUrl);
                if (pictureUrl != null && pictureUrl != "")
                    f.PictureNamesJoined = pictureUrl;
            }
            Model.ConvertInfo ci = f.Convert;
            // Flag params count as true when they parse to a value above 0; a missing or
            // non-numeric value gives 0 and therefore false.
            ci.IsInplaceConversion = ftGetIntParam(ETormeraParam.ConvertIsInplaceConvertion) > 0;
            ci.SourcePath = ftGetParam(ETormeraParam.ConvertSourcePath);
            ci.ProfileName = ftGetParam(ETormeraParam.ConvertProfileName);
            ci.ConversionResult = (Model.EConversionResults)ftGetIntParam(ETormeraParam.ConvertConversionResult);
            ci.ConversionQualityPercent = ftGetIntParam(ETormeraParam.ConvertPercent);
            ci.ConversionToolTip = ftGetParam(ETormeraParam.ConvertToolTip);
            ci.OriginalFileHasVideo = ftGetIntParam(ETormeraParam.ConvertOriginalFileHasVideo) > 0;
            ci.OriginalFilesIsProtected = ftGetIntParam(ETormeraParam.ConvertOriginalFilesIsProtected) > 0;
            Model.ConvertInfo.ConvertQualityInfo cqi = ci.ConvertQuality;
            cqi.IsAutomatic = ftGetIntParam(ETormeraParam.ConvertQIAutomatic) > 0;
            cqi.IsHalveSizeUsed = ftGetIntParam(ETormeraParam.ConvertQIHalveSizeUsed) > 0;
            cqi.CaptureErrorPass1 = ftGetIntParam(ETormeraParam.ConvertQICaptureErrorPass1);
            cqi.CaptureErrorPass2 = ftGetIntParam(ETormeraParam.ConvertQICaptureErrorPass2);
            cqi.CaptureErrorPass3 = ftGetIntParam(ETormeraParam.ConvertQICaptureErrorPass3);
            cqi.CaptureErrorPass4 = ftGetIntParam(ETormeraParam.ConvertQICaptureErrorPass4);
            cqi.EstimatedDropped = ftGetIntParam(ETormeraParam.ConvertQIEstimatedDropped);
            cqi.Corrected = ftGetIntParam(ETormeraParam.ConvertQICorrected);
            cqi.Delivered = ftGetIntParam(ETormeraParam.ConvertQIDelivered);
            var ai = f.Autorip;
            ai.StationName = ftGetParam(ETormeraParam.AutoripStationName);
            ai.StreamUid = ftGetParam(ETormeraParam.AutoripStreamUID);
            ai.BeginFading = ftGetIntParam(ETormeraParam.AutoripBeginFading);
            ai.EndFading = ftGetIntParam(ETormeraParam.AutoripEndFading);
            ai.CutQuality = (TormeraItems.ECutQuality)ftGetIntParam(ETormeraParam.AutoripCutQuality);
            ai.UiBeginMissingMillisec = ftGetIntParam(ETormeraParam.AutoripBeginMissingMillisec);
            ai.UiEndMissingMillisec = ftGetIntParam(ETormeraParam.AutoripEndMissingMillisec);
            ai.IsLongStream = ftGetIntParam(ETormeraParam.AutoripLongStream) > 0;
            ai.RecStartTimeUnix = ftGetLongParam(ETormeraParam.AutoripRecStartTime);
            ai.RecEndTimeUnix = ftGetLongParam(ETormeraParam.AutoripRecEndTime);
            ai.IsJingle = ftGetIntParam(ETormeraParam.AutoripIsJingle) > 0;
            Model.MusicSearchInfo msi = f.MusicSearch;
            msi.IsSubjectToCopyright = ftGetIntParam(ETormeraParam.MusicSearchSubjectToCopyrigth) > 0;
            msi.IsCriticalCopyright = ftGetIntParam(ETormeraParam.MusicSearchCriticalCopyright) > 0;
            // The column value wins; the param fills ClipUid only when the column is empty.
            if (string.IsNullOrEmpty(f.ClipUid))
                f.ClipUid = ftGetParam(ETormeraParam.MusicSearchClipUID);
            msi.PluginName = ftGetParam(ETormeraParam.MusicSearchPluginName);
            msi.SearchRating = ftGetIntParam(ETormeraParam.MusicSearchRating);
            msi.ResultXml = ftGetParam(ETormeraParam.MusicSearchResultXML);
            msi.InterpretAsAudio = ftGetIntParam(ETormeraParam.MusicSearchResultVideoDownloadedAsAudio) > 0;
            v.IsTaggingRequired = ftGetIntParam(ETormeraParam.TaggingRequired) > 0;
            v.MovieNameQuality = (Model.EMovieNameQualityType)ftGetIntParam(ETormeraParam.MovieNameQuality);
            v.BrowserTitle = ftGetParam(ETormeraParam.BrowserTitle);
            return f;

            // The local functions capture ftParams and are reached only after the null check
            // above, so the lookup cannot hit null.
            string ftGetParam(ETormeraParam tormeraParam)
            {
                if (!ftParams.TryGetValue(tormeraParam, out var result))
                    return null;
                return result;
            }
            int ftGetIntParam(ETormeraParam tormeraParam) => GetInt(ftGetParam(tormeraParam));
            long ftGetLongParam(ETormeraParam tormeraParam) => GetLong(ftGetParam(tormeraParam));
        }
        private static int GetInt(string text, int defaultValue = 0)
        {
            // TryParse fails on null, non-numeric or out-of-range text, for example "abc", and
            // then the default 0 is returned.
            if (int.TryParse(text, out int result))
                return result;
            return defaultValue;
        }
        private static long GetLong(string text, long defaultValue = 0)
        {
            if (long.TryParse(text, out long result))
                return result;
            return defaultValue;
        }
        private static string AdjustPath(string path)
        {
            // Paths with this prefix are kept unchanged.
            if (path.StartsWith(@"\\sresult:"))
                return path;
            if (path.StartsWith(@"\\"))
            {
                // For \\server\share\a.mp3, Substring(2).IndexOf finds index 6, and adding 2 gives
                // 8. That skips "\\server", and the trim leaves share\a.mp3. With no further
                // backslash the index becomes 1, which leaves just the server name. A null path
                // throws here, and that file row is skipped.
                var index = path.Substring(2).IndexOf('\\') + 2;
                path = path.Substring(index).Trim('\\');
            }
            return path;
        }
        public static void CleanUp()
        {
            // ShareIds and oldDataImported are left unchanged, so ImportOldData still does not run
            // again, although ImportOldDataFromPreviousVersion can.
            HasData = false;
            Collections.Clear();
            Sessions.Clear();
            MediaFiles.Clear();
        }
    }
}
