/*
 * Artist entity keyed by its required Name of up to 256 characters, with an optional Uid, a
 * picture path and an expiry in ticks.
 */
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class Artist
    {
        [Key]
        [Required]
        [StringLength(256)]
        public string Name { get; set; }

        [StringLength(128)]
        public string Uid { get; set; }

        [StringLength(256)]
        public string PicturePath { get; set; }

        public long ExpirationTimeTicks { get; set; }
    }
}
