/*
 * Holds the application name and version, fixed at construction and registered at startup as the
 * information service.
 */
namespace FileHoster.Services
{
    public class InformationService : IInformationService
    {
        public InformationService(string applicationName, string version)
        {
            ApplicationName = applicationName;
            Version = version;
        }

        #region Properties
        public string ApplicationName { get; }
        public string Version { get; }
        #endregion
    }
}
