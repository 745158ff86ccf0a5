/*
 * A scanned collection: an auto-numbered Id, the required DeviceId of its device, an optional
 * name, and its last scan time in ticks.
 */
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class Collection
    {
        [Key]
        public int Id { get; set; }

        [Required]
        public string DeviceId { get; set; }

        [StringLength(128)]
        public string Name { get; set; }

        public long ScanTimeTicks { get; set; }
    }
}
