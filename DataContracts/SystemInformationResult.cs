/*
 * Reports a version, an application name, a token-validity flag and statistic strings as an
 * IBaseResult.
 */
using System.Collections.Generic;

namespace DataContracts {
    public class SystemInformationResult : IBaseResult {
        public string Version {
            get;
            set;
        }
        public string ApplicationName {
            get;
            set;
        }
        public bool ApplicationTokenValid {
            get;
            set;
        }
        /// <summary>
        /// This stays null until assigned, because the auto-property has no initializer.
        /// </summary>
        public List<string> Statistics {
            get;
            set;
        }
    }
}
