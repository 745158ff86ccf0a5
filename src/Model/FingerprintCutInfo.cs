/*
 * Fingerprint-based cut data for one media file, keyed by MediaFileId: begin and end ids, an
 * internal offset, and missed and offset milliseconds at each end.
 */
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class FingerprintCutInfo
    {
        [Key]
        public int MediaFileId { get; set; }

        public int IdBegin { get; set; }

        public int IdEnd { get; set; }

        public int InternalOffset { get; set; }

        public int MissedBeginMsec { get; set; }

        public int MissedEndMsec { get; set; }

        public int OffsetStartMsec { get; set; }

        public int OffsetEndMsec { get; set; }
    }
}
