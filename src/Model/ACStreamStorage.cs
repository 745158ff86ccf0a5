/*
 * Entity for one stored stream: an auto-numbered Id, a Guid StreamId, and station, server, mirror,
 * bitrate and hidden-path settings. The store tests save it with only StreamId set and get Id 1.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class ACStreamStorage
    {
        [Key]
        public int Id { get; set; }

        public Guid StreamId { get; set; }

        public string TormeraID { get; set; }

        public bool Hidden { get; set; }

        public string HiddenPath { get; set; }

        public int StreamType { get; set; }

        public string ServerUid { get; set; }

        public string StationName { get; set; }

        public string MirrorUrl { get; set; }

        public int OriginalBitrate { get; set; }

        public bool Continuous { get; set; }

        public int EncBitrate { get; set; }
    }
}
