/*
 * The main media file entity: its path and tags, sizes, and times kept as tick counts. The
 * Collection_Id and Session_Id columns link it to a collection and an optional session. Duration
 * and AddedTime are unmapped views over the tick columns, and PictureNames splits the joined
 * picture column. Four detail objects, each with a MediaFileId key, start out empty rather than
 * null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.Linq;

namespace MediaManager.Model
{
    public class MediaFile
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [StringLength(256)]
        public string Path { get; set; }

        [StringLength(64)]
        public string Genre { get; set; }

        [StringLength(256)]
        public string Artist { get; set; }

        [StringLength(256)]
        public string AlbumArtist { get; set; }

        [StringLength(256)]
        public string Album { get; set; }

        [StringLength(256)]
        public string PureTitle { get; set; }

        [StringLength(64)]
        public string TitleSuffix { get; set; }

        public MediaTypes MediaType { get; set; }

        public TormeraItems.SourceType SourceType { get; set; }

        public int TrackNumber { get; set; }

        public int TrackCount { get; set; }

        public int Year { get; set; }

        /// <summary>
        /// PictureNames joined by '|'.
        /// </summary>
        [Column("Picture")]
        public string PictureNamesJoined { get; set; }

        public long DurationTicks { get; set; }

        public int Bitrate { get; set; }

        public bool IsReviewed { get; set; }

        public bool IsDuplicateVisible { get; set; }

        public int QualityScore { get; set; }

        public double AutoloadResultRating { get; set; }

        [StringLength(256)]
        public string SourceName { get; set; }

        [StringLength(256)]
        public string SourceUrl { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public string Lyrics { get; set; }

        public int SearchLinkId { get; set; }

        [StringLength(128)]
        public string ClipUid { get; set; }

        public long AddedTimeTicks { get; set; }

        public long ScanTimeTicks { get; set; }

        public long ModifiedTimeTicks { get; set; }

        public long Size { get; set; }

        [StringLength(128)]
        public string Hash { get; set; }

        public FlagTypes Flags { get; set; }

        public int TemporaryStates { get; set; }

        /// <summary>
        /// Set this to a saved Collection's Id; the store tests save the collection first so they
        /// have one to copy.
        /// </summary>
        [Column("Collection_Id")]
        public int CollectionId { get; set; }

        /// <summary>
        /// Nullable, unlike CollectionId, because a file need not come from a session; null is
        /// stored as NULL.
        /// </summary>
        [Column("Session_Id")]
        public int? SessionId { get; set; }

        [NotMapped]
        public TimeSpan Duration
        {
            // For example, DurationTicks of 30,000,000 gives 3 seconds; a TimeSpan set here is
            // kept only as its ticks.
            get { return TimeSpan.FromTicks(DurationTicks); }
            set { DurationTicks = value.Ticks; }
        }

        [NotMapped]
        public DateTime AddedTime
        {
            // Ticks of 0, the default, read as DateTime.MinValue; the Kind is not stored, so the
            // value comes back Unspecified.
            get { return new DateTime(AddedTimeTicks); }
            set { AddedTimeTicks = value.Ticks; }
        }

        public Collection Collection { get; set; }

        public Session Session { get; set; }

        public VideoInfo Video { get; set; } = new VideoInfo();

        public ConvertInfo Convert { get; set; } = new ConvertInfo();

        public AutoripInfo Autorip { get; set; } = new AutoripInfo();

        public MusicSearchInfo MusicSearch { get; set; } = new MusicSearchInfo();

        /// <summary>
        /// Builds a new list on each read, so adding to it changes nothing stored. "a.jpg|b.jpg"
        /// gives two names, and null or empty gives none.
        /// </summary>
        public List<string> PictureNames => string.IsNullOrEmpty(PictureNamesJoined) ? new List<string>() : PictureNamesJoined.Split('|').ToList();
    }
}
