/*
 * Defines the inputs for creating a file set and for access information tied to an existing file
 * set by its Guid, plus a result that returns a file set Guid. Each type holds only
 * auto-properties, so nothing here checks values or converts the DateTime kind.
 */
using System;
using Microsoft.Build.Framework;

namespace DataContracts {
    public class FileSetCreateAccessInformation {
        [Required]
        public Guid FileSetId {
            get;
            set;
        }
        [Required]
        public DateTime ExpirationDateTimeUtc {
            get;
            set;
        }
        /// <summary>
        /// Optional, since unlike the two properties above it has no Required attribute.
        /// </summary>
        public string ExternalId {
            get;
            set;
        }
    }

    public class FileSetCreateInformation {
        [Required]
        public string Name
        {
            get;
            set;
        }
        [Required]
        public DateTime ExpirationDateTimeUtc {
            get;
            set;
        }
        /// <summary>
        /// The external identification of the fileset to create
        /// </summary>
        public string ExternalId {
            get;
            set;
        }
    }

    public class FileSetCreateResult : IBaseResult {
        public Guid FileSetId {
            get;
            set;
        }
    }
}
