/*
 * Access token row tied to one file set, with an expiry time, an optional revocation time and an
 * optional external identifier. The token string itself has a unique index, while the external
 * identifier's index is not unique.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DbEntities
{
    [Table("AccessToken")]
    public class DbAccessToken
    {
        /// <summary>
        /// Key and creation time are set at construction, so a new token has both before it is
        /// saved.
        /// </summary>
        public DbAccessToken()
        {
            Id = Guid.NewGuid();
            CreationDateTimeUtc = DateTime.UtcNow;
        }

        [Key]
        public Guid Id { get; set; }

        [ForeignKey(nameof(FileSetId))]
        public virtual DbFileSet FileSet { get; set; }
        
        [Required]
        public Guid FileSetId { get; set; }

        private DateTime _expirationDateTimeUtc;
        [Required]
        public DateTime ExpirationDateTimeUtc
        {
            // The getter stamps Kind Utc on the stored value without converting it, so values read
            // back from the database report UTC. A local time passed to the setter is relabelled,
            // not converted.
            get => DateTime.SpecifyKind(_expirationDateTimeUtc, DateTimeKind.Utc);
            set => _expirationDateTimeUtc = value;
        }

        private DateTime _creationDateTimeUtc;
        public DateTime CreationDateTimeUtc
        {
            get => DateTime.SpecifyKind(_creationDateTimeUtc, DateTimeKind.Utc);
            set => _creationDateTimeUtc = value;
        }

        private DateTime? _revocationDateTimeUtc;
        public DateTime? RevocationDateTimeUtc
        {
            // Same handling as the other dates, except that a null value stays null.
            get => _revocationDateTimeUtc == null ? (DateTime?)null : DateTime.SpecifyKind(_revocationDateTimeUtc.Value, DateTimeKind.Utc);
            set => _revocationDateTimeUtc = value;
        }

        /// <summary>
        /// Optional identifier for an external system.
        /// </summary>
        [StringLength( 200 ), Index("IX_AccessToken_ExternalId")]
        public string ExternalId { get; set; }

        /// <summary>
        /// The actual access token. This is the actual token that will be sent to the client.
        /// </summary>
        [StringLength(100), Index("IX_AccessToken_AccessToken", IsUnique = true)]
        public string AccessToken { get; set; }

    }
}
