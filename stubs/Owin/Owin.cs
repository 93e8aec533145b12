// Stand-in for the OWIN app builder and the Web API / CORS glue of the OWIN self-host
// (Owin.IAppBuilder, UseCors and UseWebApi), which no registry here serves.
// It only keeps what Startup.Configuration hands it; WebApp serves it.
using System.Web.Http;
using Microsoft.Owin.Cors;

namespace Owin
{
    /// <summary>
    /// Построитель приложения: то, что Startup передаёт веб-серверу
    /// </summary>
    public interface IAppBuilder
    {
    }

    internal class AppBuilder : IAppBuilder
    {
        public HttpConfiguration Configuration;
        public CorsOptions Cors;
    }

    public static class AppBuilderExtensions
    {
        public static IAppBuilder UseCors(this IAppBuilder app, CorsOptions options)
        {
            ((AppBuilder)app).Cors = options;
            return app;
        }

        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            ((AppBuilder)app).Configuration = configuration;
            return app;
        }
    }
}
