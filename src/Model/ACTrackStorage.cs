/*
 * Entity for one track cut from a stream, with its offsets and buffer bounds as longs and its
 * fades as ints.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class ACTrackStorage
    {
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Matches an ACStreamStorage Id, as in the tests' 2021 data, where track 9 points to
        /// stream 7.
        /// </summary>
        public int ACStreamStorageId { get; set; }

        public Guid TrackId { get; set; }

        public string TormeraID { get; set; }

        public long BeginOffset { get; set; }

        public long EndOffset { get; set; }

        public long PreBuffBeginSize { get; set; }

        public long PreBuffEndSize { get; set; }

        public long PostBuffBeginSize { get; set; }

        public long PostBuffEndSize { get; set; }

        public int FadeBegin { get; set; }

        public int FadeEnd { get; set; }
    }
}
