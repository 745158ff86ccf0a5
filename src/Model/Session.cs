/*
 * A recording session: an auto-numbered Id, a required name of up to 128 characters, its source
 * type, and start and end times in ticks.
 */
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class Session
    {
        [Key]
        public int Id { get; set; }

        [Required]
        [StringLength(128)]
        public string Name { get; set; }

        public TormeraItems.SourceType SourceType { get; set; }

        public long StartTimeTicks { get; set; }

        public long EndTimeTicks { get; set; }
    }
}
