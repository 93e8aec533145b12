using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Cysavex.RalvenorKeyService;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// A store seeded by seed-store.sh in a temp folder (BH_STORE is read by the native stand-in when it
    /// first loads, so every test that reaches it belongs to this collection) and the Web API started on it.
    /// The store is TEMP/.mono/certs with XDG_CONFIG_HOME=TEMP: Mono's X509Store for CurrentUser reads the
    /// same folders, so the .NET path of ExportGetAllCertFromStoreNet sees the same certificates.
    /// </summary>
    public class StoreFixture : IDisposable
    {
        public string Folder { get; }
        public string Store { get; }
        public string UserSerial { get; }
        public string SelfSerial { get; }
        public string Url { get; }
        private readonly IDisposable _app;

        public StoreFixture()
        {
            Folder = Path.Combine(Path.GetTempPath(), "bhtest-" + Guid.NewGuid().ToString("N"));
            Store = Path.Combine(Folder, ".mono", "certs");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
            Directory.CreateDirectory(Store);
            var seed = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed-store.sh");
            foreach (var line in Run("bash", $"\"{seed}\" \"{Store}\"").Split('\n'))
            {
                if (line.StartsWith("user=")) UserSerial = line.Substring(5).Trim();
                if (line.StartsWith("self=")) SelfSerial = line.Substring(5).Trim();
            }
            Environment.SetEnvironmentVariable("BH_STORE", Store);

            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Url = $"http://localhost:{((IPEndPoint) listener.LocalEndpoint).Port}";
            listener.Stop();
            _app = WebApp.Start<Startup>(new StartOptions {Urls = {Url}});
        }

        /// <summary>The seeded CA's files (ca.pem, ca.key), kept beside the store folder</summary>
        public string CaFile(string name) => Path.Combine(Store, "..", name);

        public static string Run(string program, string arguments, byte[] input = null)
        {
            var info = new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
                RedirectStandardInput = input != null
            };
            using (var process = Process.Start(info))
            {
                if (input != null)
                {
                    process.StandardInput.BaseStream.Write(input, 0, input.Length);
                    process.StandardInput.Close();
                }
                var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0) throw new Exception($"{program} {arguments}: {output}");
                return output;
            }
        }

        public T Get<T>(string path)
        {
            using (var client = new HttpClient())
                return JsonConvert.DeserializeObject<T>(client.GetStringAsync(Url + path).Result);
        }

        public T Post<T>(string path, object body)
        {
            using (var client = new HttpClient())
            {
                var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
                var response = client.PostAsync(Url + path, content).Result;
                return JsonConvert.DeserializeObject<T>(response.Content.ReadAsStringAsync().Result);
            }
        }

        public void Dispose()
        {
            _app.Dispose();
            Directory.Delete(Folder, true);
        }
    }

    [CollectionDefinition("Store")]
    public class StoreCollection : ICollectionFixture<StoreFixture>
    {
    }
}
