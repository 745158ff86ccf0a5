/*
 * Video tags for one media file, keyed by MediaFileId: browser title, name quality, TV season and
 * episode, network, the people involved, company and countries, all as text.
 */
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class VideoInfo
    {
        [Key]
        public int MediaFileId { get; set; }

        public bool IsTaggingRequired { get; set; }

        [StringLength(256)]
        public string BrowserTitle { get; set; }

        public EMovieNameQualityType MovieNameQuality { get; set; }

        public int TvSeasonNumber { get; set; }

        public int TvEpisodeNumber { get; set; }

        [StringLength(256)]
        public string TvNetworkName { get; set; }

        [StringLength(256)]
        public string Directors { get; set; }

        [StringLength(256)]
        public string Producers { get; set; }

        [StringLength(256)]
        public string Actors { get; set; }

        [StringLength(256)]
        public string Writers { get; set; }

        [StringLength(256)]
        public string ProductionCompany { get; set; }

        [StringLength(256)]
        public string Countries { get; set; }

        /// <summary>
        /// VideoIntervals and Subtitles are the columns that initialization adds back to a database
        /// whose history holds only 1.0, as the initialization tests show.
        /// </summary>
        public string VideoIntervals { get; set; }

        public string Subtitles { get; set; }
    }
}
