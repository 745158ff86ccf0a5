/*
 * Genre entity whose only column, Name, is also its key.
 */
using System.ComponentModel.DataAnnotations;

namespace MediaManager.Model
{
    public class Genre
    {
        [Key]
        [Required]
        [StringLength(256)]
        public string Name { get; set; }
    }
}
