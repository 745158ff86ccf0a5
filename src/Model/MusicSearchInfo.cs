using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class MusicSearchInfo
    {
        /// <summary>
        /// Keyed by the media file's id rather than by an id of its own.
        /// </summary>
        [Key]
        public int MediaFileId { get; set; }

        public bool IsSubjectToCopyright { get; set; }

        public bool IsCriticalCopyright { get; set; }

        [StringLength(64)]
        public string PluginName { get; set; }

        [StringLength(64)]
        public string UniqueIdInSource { get; set; }

        public string ResultXml { get; set; }

        public int SearchRating { get; set; }

        public bool InterpretAsAudio { get; set; }
    }
}
