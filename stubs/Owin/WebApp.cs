// Stand-in for Microsoft.Owin.Hosting (StartOptions, WebApp.Start) of the OWIN self-host:
// serves each URL with System.Net.HttpListener and hands every request to the real
// System.Web.Http.HttpServer built from the HttpConfiguration that Startup gives UseWebApi.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        /// <summary>
        /// Only Urls is kept here, unlike the Katana StartOptions, which also carries a port, a
        /// startup type name, a server factory and settings.
        /// </summary>
        public IList<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });
            return new Host(app, options.Urls);
        }

        private class Host : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly HttpServer _server;
            private readonly HttpMessageInvoker _invoker;
            private readonly bool _cors;

            public Host(AppBuilder app, IEnumerable<string> urls)
            {
                _server = new HttpServer(app.Configuration);
                _invoker = new HttpMessageInvoker(_server);
                _cors = app.Cors != null;
                foreach (var url in urls)
                {
                    _listener.Prefixes.Add(url.EndsWith("/") ? url : url + "/");
                }
                _listener.Start();
                Task.Run(Listen);
            }

            private async Task Listen()
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync();
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    catch (HttpListenerException)
                    {
                        continue;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            }

            private async Task Handle(HttpListenerContext context)
            {
                var req = context.Request;
                var res = context.Response;
                try
                {
                    // This stub adds Access-Control-Allow-Origin: * to every response, even when
                    // the request has no Origin header. It answers any preflight with whatever
                    // method and headers were asked for. The real CORS middleware with AllowAll
                    // acts only on requests that carry Origin, and it echoes that origin with
                    // credentials allowed.
                    if (_cors)
                    {
                        res.AppendHeader("Access-Control-Allow-Origin", "*");
                        var method = req.Headers["Access-Control-Request-Method"];
                        if (req.HttpMethod == "OPTIONS" && method != null)
                        {
                            res.AppendHeader("Access-Control-Allow-Methods", method);
                            var headers = req.Headers["Access-Control-Request-Headers"];
                            if (headers != null) res.AppendHeader("Access-Control-Allow-Headers", headers);
                            res.Close();
                            return;
                        }
                    }

                    var request = new HttpRequestMessage(new HttpMethod(req.HttpMethod), req.Url)
                    {
                        Content = new StreamContent(req.InputStream)
                    };
                    foreach (var key in req.Headers.AllKeys)
                    {
                        var values = req.Headers.GetValues(key);
                        if (!request.Headers.TryAddWithoutValidation(key, values))
                            request.Content.Headers.TryAddWithoutValidation(key, values);
                    }

                    using (var response = await _invoker.SendAsync(request, CancellationToken.None))
                    {
                        res.StatusCode = (int)response.StatusCode;
                        var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                        var headers = response.Content == null ? response.Headers : response.Headers.Concat(response.Content.Headers);
                        foreach (var header in headers)
                        {
                            if (header.Key == "Content-Length" || header.Key == "Transfer-Encoding") continue;
                            foreach (var value in header.Value) res.AppendHeader(header.Key, value);
                        }
                        res.ContentLength64 = body.Length;
                        await res.OutputStream.WriteAsync(body, 0, body.Length);
                    }
                    res.Close();
                }
                catch (Exception)
                {
                    res.Abort();
                }
            }

            public void Dispose()
            {
                _listener.Stop();
                _listener.Close();
                _invoker.Dispose();
            }
        }
    }
}
