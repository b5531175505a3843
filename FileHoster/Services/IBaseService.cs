namespace FileHoster.Services
{
    /// <summary>
    /// Common type of every service held by ServiceRegistry.
    /// </summary>
    public interface IBaseService
    {
    }
}
