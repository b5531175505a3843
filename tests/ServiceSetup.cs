using FileHoster.Services;

namespace Tests
{
    /// <summary>
    /// Registers what WebApiConfig registers before the configuration is read.
    /// </summary>
    public static class ServiceSetup
    {
        public static ConfigurationReader ConfigurationReader(string globalConfigPath)
        {
            ServiceRegistry<IBaseService>.Register<IInformationService>(new InformationService("Quatevio FileHoster", "1.0"));
            return new ConfigurationReader(globalConfigPath);
        }
    }
}
