/*
 * Record of one download made with an access token, holding its size as an int and a UTC creation
 * time set at construction.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DbEntities
{
    [Table("Download")]
    public class DbDownload 
    {
        public DbDownload()
        {
            Id = Guid.NewGuid();
            CreationDateTimeUtc = DateTime.UtcNow;
        }

        [Key]
        public Guid Id { get; set; }

        [ForeignKey(nameof(AccessTokenId))]
        public virtual DbAccessToken DbAccessToken { get; set; }
        
        [Required]
        public Guid AccessTokenId { get; set; }
        
        private DateTime _creationDateTimeUtc;
        public DateTime CreationDateTimeUtc
        {
            // Reported with Kind Utc. The stored value itself is not converted.
            get => DateTime.SpecifyKind(_creationDateTimeUtc, DateTimeKind.Utc);
            set => _creationDateTimeUtc = value;
        }

        public int DownloadSize { get; set; }
    }
}
