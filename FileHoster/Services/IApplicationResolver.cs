/*
 * Looks up a configured application either by an access token or by its id.
 */
namespace FileHoster.Services
{
    public interface IApplicationResolver : IBaseService
    {
        IApplication GetApplicationByToken(string token);
        IApplication GetApplicationById(string id);
    }
}
