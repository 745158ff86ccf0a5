/*
 * Conversion details for one media file, keyed by MediaFileId: source path, profile, result,
 * quality percent and what the original file held. The nested ConvertQualityInfo keeps capture
 * figures in a table of its own, ConvertQualityInfos.
 */
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class ConvertInfo
    {
        [Key]
        public int MediaFileId { get; set; }

        public bool IsInplaceConversion { get; set; }

        [StringLength(256)]
        public string SourcePath { get; set; }

        [StringLength(64)]
        public string ProfileName { get; set; }

        public EConversionResults ConversionResult { get; set; }

        public double ConversionQualityPercent { get; set; }

        [StringLength(256)]
        public string ConversionToolTip { get; set; }

        public bool OriginalFileHasVideo { get; set; }

        public bool OriginalFilesIsProtected { get; set; }

        /// <summary>
        /// Starts as an empty ConvertQualityInfo, so a new ConvertInfo has a non-null
        /// ConvertQuality until another value is assigned.
        /// </summary>
        public ConvertQualityInfo ConvertQuality { get; set; } = new ConvertQualityInfo();

        public class ConvertQualityInfo
        {
            /// <summary>
            /// Keyed by MediaFileId like its parent, so both rows carry the same file's number.
            /// </summary>
            [Key]
            public int MediaFileId { get; set; }

            public bool IsAutomatic { get; set; }

            public bool IsHalveSizeUsed { get; set; }

            public int RecordingMethod { get; set; }

            public long CaptureErrorPass1 { get; set; }

            public long CaptureErrorPass2 { get; set; }

            public long CaptureErrorPass3 { get; set; }

            public long CaptureErrorPass4 { get; set; }

            public long EstimatedDropped { get; set; }

            public long Corrected { get; set; }

            public long Delivered { get; set; }
        }
    }
}
