/*
 * Named group of files for one application, with an indexed expiry time and an optional indexed
 * external identifier. Its Files collection is the other end of DbFile's FileSetId key.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DbEntities
{
    [Table("FileSet")]
    public class DbFileSet
    {
        public DbFileSet()
        {
            // The Id is generated in the client at construction, not by the database.
            Id = Guid.NewGuid();
        }

        [Key]
        public Guid Id { get; set; }

        [Required, StringLength(200)]
        public string ApplicationId { get; set; }
        
        [Required, StringLength(200)]
        public string Name { get; set; }

        /// <summary>
        /// Optional identifier for an external system.
        /// </summary>
        [StringLength( 200 ), Index("IX_FileSet_ExternalId")]
        public string ExternalId { get; set; }

        private DateTime _expirationDateTimeUtc;

        /// <summary>
        /// Defines the access duration for the file set.
        /// </summary>
        [Required, Index("IX_FileSet_ExpirationDateTimeUtc")]
        public DateTime ExpirationDateTimeUtc
        {
            // Reported as UTC without conversion, the same as the date properties of the other
            // entities.
            get => DateTime.SpecifyKind(_expirationDateTimeUtc, DateTimeKind.Utc);
            set => _expirationDateTimeUtc = value;
        }

        public virtual ICollection<DbFile> Files { get; set; }

    }
}
