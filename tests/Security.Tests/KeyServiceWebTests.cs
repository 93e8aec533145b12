/*
 * Hosts the key service's OWIN Startup in-process on a loopback port and calls it over HTTP. The
 * liveness route must answer the text true with a wildcard CORS origin, and an unmapped route must
 * give 404.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using Cysavex.RalvenorKeyService;
using Microsoft.Owin.Hosting;
using Xunit;

namespace Security.Tests
{
    public class KeyServiceWebTests
    {
        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. The listener is stopped again so WebApp
        /// can bind that port next.
        /// </summary>
        private static string FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return $"http://localhost:{port}";
        }

        [Fact]
        public async Task IsAliveAnswersTrue()
        {
            var url = FreeUrl();
            // Disposing the host ends the server, so each test starts and stops its own instance.
            using (WebApp.Start<Startup>(new StartOptions { Urls = { url } }))
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync(url + "/api/Live/IsAlive");
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal("true", await response.Content.ReadAsStringAsync());
                // Several header values would be joined with commas and fail this check, so
                // exactly one "*" is expected.
                Assert.Equal("*", string.Join(",", response.Headers.GetValues("Access-Control-Allow-Origin")));
            }
        }

        [Fact]
        public async Task UnknownRouteAnswersNotFound()
        {
            var url = FreeUrl();
            using (WebApp.Start<Startup>(new StartOptions { Urls = { url } }))
            using (var client = new HttpClient())
            {
                Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync(url + "/api/NoSuch/Thing")).StatusCode);
            }
        }
    }
}
