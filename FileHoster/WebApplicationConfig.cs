/*
 * Defines the configured application type and the Web API startup. Register sets up log4net from a
 * watched file under the common application data folder and registers the information,
 * configuration and file-set services. It then maps the routes and adds the token and exception
 * filters to every request.
 */
using System;
using System.Web.Http;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using log4net.Config;

using FileHoster.Services;
using FileHoster.Services.Logging;
using FileHoster.Jobs;
using FileHoster.Filters;

namespace FileHoster
{
    /// <summary>
    /// Each method forwards to StorageProvider, which GetApplications always sets before adding the
    /// application to the list.
    /// </summary>
    public class Application : IApplication
    {
        public IStorageProvider StorageProvider { get; set; }
        public string Id { get; set; }
        public IEnumerable<string> AccessTokens { get; set; }

        public Types.StoredFileDescriptor StoreFile(Guid fileSetId, byte[] data)
        {
            return this.StorageProvider.StoreFile(fileSetId, data);
        }

        public byte[] GetFileContent(string path, string encryptionIdentifier)
        {
            return this.StorageProvider.GetFileContent(path, encryptionIdentifier);
        }

        public void DeleteFileSet(Guid fileSetId)
        {
            this.StorageProvider.DeleteFileSet(fileSetId);
        }

        public void DeleteFile(string path)
        {
            this.StorageProvider.DeleteFile(path);
        }
    }

    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            var environmentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Quatevio FileHoster", "Configs");
           
            // ConfigureAndWatch reloads the logging settings whenever that XML file changes,
            // without restarting the application.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(string.Format(@"{0}\Operations.log4net.xml", environmentDataPath)));

            var globalConfigPath = Path.Combine(environmentDataPath, "_global.xml");

            var applicationName = "Quatevio FileHoster";
            GlobalContext.Properties[LogUtils.LogPropertyApplicationName] = applicationName;

            ServiceRegistry<IBaseService>.Register<IInformationService>(new InformationService(applicationName, Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            // The reader's constructor loads the configuration and registers the resolver and
            // database provider, so a bad file stops startup here, before the file-set service is
            // created.
            ServiceRegistry<IBaseService>.Register<IConfigurationReader>(new ConfigurationReader(globalConfigPath));
            ServiceRegistry<IBaseService>.Register<IFileSetService>(new FileSetService());

            // Web API routes
            config.MapHttpAttributeRoutes();
            
            // A URL such as api/x/y/7 selects controller x and action y with id 7; the id segment
            // may be left out.
            config.Routes.MapHttpRoute(
                            name: "DefaultApi",
                            routeTemplate: "api/{controller}/{action}/{id}",
                            defaults: new { id = RouteParameter.Optional }
               );

            // Registered globally, so the token filter sees every request.
            GlobalConfiguration.Configuration.Filters.Add(new TokenFilterAttribute());
            GlobalConfiguration.Configuration.Filters.Add(new CustomExceptionFilterAttribute());
   
        }
    }
}
