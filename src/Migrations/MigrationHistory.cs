/*
 * Maps one MigrationHistories row, keyed by its version text; Version parses that text, so "1.1"
 * gives 1.1, and missing or malformed text gives 0.0.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace MediaManager.EF.Migrations
{
    [Table("MigrationHistories")]
    public class MigrationHistory
    {
        [Key]
        [Column( "Version" )]
        public string VersionText { get; set; }

        public Version Version
        {
            get
            {
                Version version;
                return Version.TryParse( VersionText, out version ) ? version : new Version();
            }
        }

        public string Name { get; set; }
    }
}
