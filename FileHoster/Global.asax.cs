/*
 * Hands the Web API configuration to WebApiConfig.Register when the application starts.
 */
using System.Web.Http;


namespace FileHoster
{
    public class WebApiApplication : System.Web.HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(WebApiConfig.Register);
        }
    }
}
