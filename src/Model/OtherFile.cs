/*
 * A non-media file of a collection: a required path, size, hash and tick times, linked through
 * Collection_Id.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MediaManager.Model
{
    public class OtherFile
    {
        /// <summary>
        /// With InhibitAutoIncrement set on its table, the store tests save it with Id left at 0.
        /// </summary>
        [Key]
        public int Id { get; set; }

        [Required]
        [StringLength(256)]
        public string Path { get; set; }

        public long AddedTimeTicks { get; set; }

        public long ScanTimeTicks { get; set; }

        public long ModifiedTimeTicks { get; set; }

        public long Size { get; set; }

        [StringLength(128)]
        public string Hash { get; set; }

        /// <summary>
        /// A plain int here, whereas MediaFile uses FlagTypes.
        /// </summary>
        public int Flags { get; set; }

        public int TemporaryStates { get; set; }

        [Column("Collection_Id")]
        public int CollectionId { get; set; }
    }
}
