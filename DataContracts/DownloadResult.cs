/*
 * Carries a download's name, Guid identifier and full byte content back as an IBaseResult.
 */
using System;

namespace DataContracts {
    public class DownloadResult : IBaseResult {
        public string Name {
            get;
            set;
        }
        public Guid DownloadId {
            get;
            set;
        }
        public byte[] Content {
            get;
            set;
        }
    }
}
