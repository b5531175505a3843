/*
 * Supplies the application name and version used in log messages.
 */
namespace FileHoster.Services
{
    public interface IInformationService : IBaseService
    {
        string ApplicationName { get; }
        string Version { get; }
    }
}
