/*
 * Recording details for one media file, keyed by MediaFileId rather than by a number of its own.
 * They hold station and stream, fades, cut quality, missing milliseconds at each end, and
 * recording start and end times.
 */
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class AutoripInfo
    {
        [Key]
        public int MediaFileId { get; set; }

        [StringLength(256)]
        public string StationName { get; set; }

        [StringLength(128)]
        public string StreamUid { get; set; }

        public int BeginFading { get; set; }

        public int EndFading { get; set; }

        public TormeraItems.ECutQuality CutQuality { get; set; }

        public int UiBeginMissingMillisec { get; set; }

        public int UiEndMissingMillisec { get; set; }

        public bool IsLongStream { get; set; }

        public bool IsJingle { get; set; }

        public long RecStartTimeUnix { get; set; }

        public long RecEndTimeUnix { get; set; }
    }
}
