/*
 * A service with a single Update operation; what it refreshes is up to the implementation.
 */
namespace FileHoster.Services
{
    public interface IConfigurationReader : IBaseService
    {
        void Update();
    }
}
