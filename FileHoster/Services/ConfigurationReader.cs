/*
 * Loads the global XML configuration and turns it into registered services: a database provider,
 * an application resolver built from the application elements, and a timed cleanup job. Update
 * does the whole reload under one static lock, stopping timed jobs first and registering the new
 * services only after every part has parsed. The constructor runs Update once and then watches the
 * file, so each later save triggers the same reload. A reload that throws leaves the earlier
 * registrations in place.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.IO;
using System.Xml.Linq;
using System.Globalization;

using log4net;
using xyzmo.Sdk.Encryption.Encrypters;
using xyzmo.Sdk.Encryption.Vault;
using FileHoster.Jobs;

namespace FileHoster.Services
{
    public class ConfigurationReader : IConfigurationReader
    {

        #region Constants
        /// <summary>
        /// Milliseconds in one hour, e.g. a configured interval of 0.5 hours becomes 0.5 * 3600000
        /// = 1,800,000 ms for the timer.
        /// </summary>
        private const int HoursToMilliSeconds = 3600000;
        #endregion

        #region Properties

        /// <summary>
        /// Static, so every instance reads and replaces the same parsed document.
        /// </summary>
        private static XElement GlobalConfigXElement { get; set; }
        #endregion


        #region Fields
        private string _globalConfigPath;
        private static readonly ILog SLog = LogManager.GetLogger(nameof(ConfigurationReader));
        /// <summary>
        /// Set to null by Dispose, which lets Dispose run more than once.
        /// </summary>
        private FileSystemWatcher _configFileSystemWatcher;

        /// <summary>
        /// Static and shared by all instances; the change handler takes it and then calls Update,
        /// which takes it again, and Monitor locks are reentrant, so this nesting does not block.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// The interval of the cleanup job that the last successful Update started.
        /// </summary>
        private static double _cleanupIntervalInHours;
        #endregion


        #region Ctor
        public ConfigurationReader(string globalConfigPath)
        {
            _globalConfigPath = globalConfigPath;

            // Runs before the watcher exists, so a bad file at startup makes the constructor throw
            // and no watcher is ever created.
            Update();

            _configFileSystemWatcher = InitializeFileSystemWatcher(_globalConfigPath);

            try
            {
                _configFileSystemWatcher.EnableRaisingEvents = true;
            }
            catch
            {
                // Releases the watcher created just before, then rethrows the original error.
                Dispose();
                throw;
            }
        }

        public void Dispose()
        {
            if (_configFileSystemWatcher != null)
            {
                // Events are switched off before disposal so no further reload is queued from this
                // watcher.
                _configFileSystemWatcher.EnableRaisingEvents = false;
                _configFileSystemWatcher.Dispose();
                _configFileSystemWatcher = null;
            }
        }
        #endregion

        private FileSystemWatcher InitializeFileSystemWatcher(string absoluteFilePath)
        {
            // The watcher needs a real file; without this check a missing file would only show up
            // later as a failed read.
            if (!File.Exists(absoluteFilePath))
            {
                throw new FileNotFoundException(string.Format("'{0}' does not exist", absoluteFilePath), absoluteFilePath);
            }

            var directory = Path.GetDirectoryName(absoluteFilePath);
            var fileName = Path.GetFileName(absoluteFilePath);

            // GetDirectoryName returns null for a root path and empty for a bare file name, and
            // neither can be watched.
            if (string.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException(string.Format("Unable to get directory from '{0}'", absoluteFilePath), nameof(absoluteFilePath));
            }

            if (string.IsNullOrWhiteSpace(fileName))
            {
                throw new ArgumentException(string.Format("Unable to get file name from '{0}'", absoluteFilePath), nameof(absoluteFilePath));
            }

            // The filter is the exact file name, so only changes to this one file in the directory
            // raise events.
            var watcher = new FileSystemWatcher(directory, fileName);
            // One save can raise several Changed events, and each one reruns the full Update. A
            // failed reload leaves the previous configuration in force and starts its cleanup job
            // again, under the same lock, so that no other reload starts a job in between.
            watcher.Changed += (sender, args) =>
            {
                lock (_lock)
                {
                    try
                    {
                        Update();
                    }
                    catch (Exception ex)
                    {
                        SLog.Error(string.Format("failed to load configuration from '{0}', the previous one stays in use", _globalConfigPath), ex);
                        // Uses the interval stored by the last successful Update, because the
                        // failed one may have stopped the jobs before it threw.
                        ActionRunner.StartTimedJob(nameof(DeleteExpiredFileSets), _cleanupIntervalInHours * HoursToMilliSeconds, DeleteExpiredFileSets.Run);
                    }
                }
            };
            return watcher;
        }

        #region private methods

        /// <summary>
        /// Load the configuration from global config file and initialize services;
        /// </summary>
        public void Update()
        {
            lock (_lock)
            {
                // Timed jobs are stopped first. If any later step throws, they stay stopped until
                // a later successful Update, or until the change event starts the cleanup job again.
                ActionRunner.StopTimedJobs();
                SLog.Debug(string.Format("load configuration from '{0}'", _globalConfigPath));
                // The file is read into memory through the retrying reader, so a file still locked
                // by the saving editor is retried instead of failing at once.
                using (var fs = new MemoryStream(FileSystemAccess.TryReadFileBytes(_globalConfigPath)))
                {
                    GlobalConfigXElement = XElement.Load(fs);
                }

                // Every path is prefixed with xPathRoot, e.g. "configValues/database/dbMode"; a
                // missing node surfaces as an exception here and aborts the reload.
                var dbMode = XmlUtils.GetNode(GlobalConfigXElement, string.Format("{0}database/dbMode", xPathRoot)).Value;
                var connectionString = XmlUtils.GetNode(GlobalConfigXElement, string.Format("{0}database/connectionString", xPathRoot)).Value;
                // The provider constructor opens a test context, so a wrong mode or connection
                // string fails the reload here, before anything is registered.
                var databaseProvider = new DatabaseProvider(dbMode, connectionString);

                // Parsed with the invariant culture, so "1.5" means one and a half hours on every
                // server locale.
                var cleanupIntervalInHours = XmlUtils.TryParseConfigurationFromGlobalXDocument(GlobalConfigXElement, string.Format("{0}jobs/cleanupIntervalInHours", xPathRoot), false, (string value, out double result) => double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result));

                var applications = GetApplications(XmlUtils.GetNodes(GlobalConfigXElement, string.Format("{0}application", xPathRoot)));

                var applicationResolver = new ApplicationResolver(applications);

                // Registration happens only after both objects were built, so a failure in any
                // earlier step keeps the old resolver and provider.
                ServiceRegistry<IBaseService>.Register<IApplicationResolver>(applicationResolver);
                ServiceRegistry<IBaseService>.Register<IDatabaseProvider>(databaseProvider);

                ActionRunner.StartTimedJob(nameof(DeleteExpiredFileSets), cleanupIntervalInHours * HoursToMilliSeconds, DeleteExpiredFileSets.Run);
                // Stored only after the job has started, so the failure path in the change handler
                // reuses an interval that was actually applied.
                _cleanupIntervalInHours = cleanupIntervalInHours;
              
                SLog.Debug(string.Format("done loading configuration from '{0}'", _globalConfigPath));
            }
        }


        /// <summary>
        /// Loads all configured applications from the xml file
        /// </summary>
        private IEnumerable<IApplication> GetApplications(IEnumerable<XElement> elements)
        {
            //Get all applications
            if (!elements.Any())
            {
                // An empty configuration would leave no token that could be resolved, so the load
                // is rejected instead.
                throw new ApplicationException("Configuration is requires at least one application tag.");
            }

            var list = new List<IApplication>();

            foreach (var element in elements)
            {
                var id = XmlUtils.GetAttribute(element, "id").Value;
                var accessTokens = XmlUtils.GetNodes(element, "token").Select(x => x.Value);

                // An application without tokens is still kept, but the resolver cannot find it by
                // token or by id.
                if (!accessTokens.Any())
                {
                    SLog.Warn(string.Format("Application with id '{0}' does not contain any tokenvalues.", id));
                }

                var application = new Application
                {
                    Id = id,
                    AccessTokens = accessTokens,
                    StorageProvider = null
                };

                // The storage node is read for every application; any error in it aborts the whole
                // load, not only this application.
                var storageProvider = GetStorageProvider(XmlUtils.GetNode(element, "storage"));
                application.StorageProvider = storageProvider;
                list.Add(application);
                SLog.Debug(string.Format("Configured application '{0}' with tokens '{1}' and Storage '{2}' '", id, string.Join(",", accessTokens), storageProvider));
            }

            return list;
        }

        private IStorageProvider GetStorageProvider(XElement element)
        {
            var storageType = XmlUtils.GetAttribute(element, "type").Value;
            // Only the fileSystem storage type exists, matched case-insensitively; any other value
            // reaches the exception at the end.
            if (storageType.Equals("fileSystem", StringComparison.InvariantCultureIgnoreCase))
            {
                var path = XmlUtils.GetNode(element, "path").Value;
                // All encryption nodes are read before the type is known, so they must be present
                // even when the type is none.
                var activeEncryptionKeys = XmlUtils.GetNodes(element, "encryption/activeEncryptionKeys/keyName").Select(e=>e.Value).ToArray();
                var encryptionKeyProvider = XmlUtils.GetNode(element, "encryption/type").Value;
                var encryptionKeyLocation = XmlUtils.GetNode(element, "encryption/location").Value.Trim();
                // int.Parse throws FormatException on a non-numeric value, which aborts the
                // reload.
                var checkKeyStateAfterMinutes = int.Parse(XmlUtils.GetNode(element, "encryption/checkKeyStateAfterMinutes").Value);
                var keyCacheCapacity = int.Parse(XmlUtils.GetNode(element, "encryption/keyCacheCapacity").Value);

                AbstractEncrypter encrypter;

                // Lowercased first, so "XmlFile" and "xmlfile" both select the XML key provider.
                switch (encryptionKeyProvider.ToLowerInvariant())
                {
                    case "none":
                        encrypter = new NoEncryptionEncrypter();
                        break;
                    case "xmlfile":
                         encrypter = new XmlFileKeyProviderEncrypter(encryptionKeyLocation, activeEncryptionKeys, checkKeyStateAfterMinutes, keyCacheCapacity);

                        break;
                    case "vault":
                        encrypter = new VaultKeyProviderEncrypter(encryptionKeyLocation, activeEncryptionKeys, checkKeyStateAfterMinutes, keyCacheCapacity);
                        break;
                    default:
                        // An unknown encrypter type fails the load rather than falling back to no
                        // encryption.
                        throw new NotImplementedException(string.Format("Encrypter of type '{0}' is not implemented.", encryptionKeyProvider));
                }

                return new FileSystemStorageProvider(path, encrypter);
            }

            throw new ApplicationException(string.Format(@"Node contains invalid StorageConfiguration - type '{0}' is not valid", storageType));

        }


        #endregion


        #region xPathConstants
        /// <summary>
        /// Root element prefix shared by the top-level paths read in Update.
        /// </summary>
        private const string xPathRoot = "configValues/";
        #endregion

    }
}
