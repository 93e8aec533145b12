/*
 * Sets up Web API routing and CORS for the self-hosted OWIN server that ProcessIcon starts.
 */
using System.Web.Http;
using Microsoft.Owin.Cors;
using Owin;

namespace Cysavex.RalvenorKeyService
{
    /// <summary>
    /// Конфигурация Web API
    /// </summary>
    public class Startup
    {
        /// <summary>
        /// Фунция изменения конфигурации
        /// </summary>
        /// <param name="appBuilder"></param>
        public void Configuration(IAppBuilder appBuilder)
        {
            var config = new HttpConfiguration();
            // Registered first, so it wins wherever it matches. Because action and id both have
            // defaults, "api/x" is served as action "get", and "api/x/5" is read with action "5"
            // rather than id 5.
            config.Routes.MapHttpRoute(
                name: "Lt",
                routeTemplate: "api/{controller}/{action}/{id}",
                defaults: new { id = RouteParameter.Optional, action = "get" }
            );
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { id = RouteParameter.Optional }
            );
            // CORS is added before Web API, so any origin, including browser pages, can call these
            // endpoints.
            appBuilder.UseCors(CorsOptions.AllowAll);
            appBuilder.UseWebApi(config);
        }
    }
}
