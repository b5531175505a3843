using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace DbEntities
{
    [Table("File")]
    public class DbFile
    {
        public DbFile()
        {
            Id = Guid.NewGuid();
        }

        [Key]
        public Guid Id { get; set; }

        private string _path;

        /// <summary>
        /// Represents a relative path in the local share where the physical file exists.
        /// </summary>
        [Required, StringLength(1000)]
        public string Path
        {
            get => _path;
            // Null or whitespace skips the check so that [Required] reports it at save time.
            // Rooted values such as "C:\x" or "\x", and anything starting with "~", throw
            // immediately.
            set
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (System.IO.Path.IsPathRooted(value) || value.StartsWith("~", StringComparison.InvariantCultureIgnoreCase)) {
                        // EF uses this setter when loading, so a stored non-relative path also
                        // throws on read.
                        throw new ArgumentException($"The handed over path '{value}' is not relative");
                    }
                }
                _path = value;
            }
        }

        [Required, StringLength(200)]
        public string Name { get; set; }

        [Required, StringLength(200)]
        public string ApplicationId { get; set; }

        public long Length { get; set; }

        [StringLength(200)]
        public string MimeType { get; set; }

        /// <summary>
        /// Navigation is internal, so callers outside the assembly link files through FileSetId.
        /// </summary>
        [ForeignKey(nameof(FileSetId))]
        internal virtual DbFileSet FileSet { get; set; }

        [Required]
        public Guid FileSetId { get; set; }

        /// <summary>
        /// Refers to the encryption key identifier (<see cref="System.Security.Cryptography.X509Certificates.X509Certificate2.Thumbprint"/>)).
        /// Allows encryption of individual files. If it is NULL, no encryption takes place.
        /// </summary>
        [StringLength(200)]
        public string EncryptionIdentifier { get; set; }
    }
}
