/*
 * Album entity keyed by Name and Artist together, so an album named Blue by artist A and one by
 * artist B are distinct rows.
 */
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class Album
    {
        [Key]
        [Required]
        [StringLength(256)]
        public string Name { get; set; }

        [Key]
        [Required]
        [StringLength(128)]
        public string Artist { get; set; }

        [StringLength(128)]
        public string Uid { get; set; }

        [StringLength(256)]
        public string PicturePath { get; set; }
    }
}
