using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using PluginSettings = Resto.Front.Api.ZenbeNo.Properties.Settings;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    /// <summary>
    /// Tests that talk to the cloud stand-in share one server: [Collection(CloudServerCollection.Name)].
    /// </summary>
    [CollectionDefinition(Name)]
    public class CloudServerCollection : ICollectionFixture<CloudServerFixture>
    {
        public const string Name = "CloudServer";
    }

    /// <summary>
    /// Builds (once per run) and starts the cloud service stand-in, stubs/CloudServer, which replaces
    /// the cloud payment service and the bot API, on a free port; points the plug-in's settings at it
    /// under the host name cloud.test; stops it on Dispose. The helpers call its /control endpoints.
    /// </summary>
    public sealed class CloudServerFixture : IDisposable
    {
        private static readonly Lazy<string> ServerDll = new Lazy<string>(Build);
        private readonly StringBuilder output = new StringBuilder();
        private readonly Process process;

        public int Port { get; }

        /// <summary>http://cloud.test:{Port}: the payment service API, uploads (/upload/...) and the bot API.</summary>
        public string BaseUrl => $"http://cloud.test:{Port}";

        public string WebSocketUrl => $"ws://cloud.test:{Port}";

        public CloudServerFixture()
        {
            var dll = ServerDll.Value;
            Port = FreePort();
            process = Start($"\"{dll}\" --urls http://127.0.0.1:{Port} --Logging:LogLevel:Default=Warning", Path.GetDirectoryName(dll), output);

            for (var waited = 0; !Answers(); waited += 200)
            {
                if (process.HasExited || waited > 60000)
                    throw new InvalidOperationException("The cloud stand-in did not start:\n" + Output);
                Thread.Sleep(200);
            }

            PointPluginSettings();
        }

        /// <summary>Points the plug-in's server settings at the stand-in under the host name cloud.test.</summary>
        public void PointPluginSettings()
        {
            PluginSettings.Default["websocket_server"] = WebSocketUrl;
            PluginSettings.Default["saved_websocket_server"] = WebSocketUrl;
            PluginSettings.Default["cloudSettings_Url"] = BaseUrl;
            PluginSettings.Default["telegram_api_url"] = BaseUrl;
        }

        /// <summary>What the stand-in printed so far.</summary>
        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        /// <summary>
        /// Sends a WebSocketRequest to the connected plug-in and returns its reply with the same id
        /// (an id is added when the request has none). Throws when no plug-in is connected or no reply
        /// comes within timeoutSeconds.
        /// </summary>
        public JObject Command(object request, int timeoutSeconds = 30)
        {
            return JObject.Parse(Send("POST", $"/control/command?timeout={timeoutSeconds}", request));
        }

        /// <summary>Adds a connect code that gives these settings (ObdatecSettings shape).</summary>
        public JObject AddCode(string code, object settings)
        {
            return JObject.Parse(Send("POST", "/control/code", new { code, settings }));
        }

        /// <summary>Queues a remote command for the plug-in's next poll; returns it with its commandId.</summary>
        public JObject QueueRemoteCommand(string type, IDictionary<string, string> parameters)
        {
            return JObject.Parse(Send("POST", "/control/remote-command", new { type, parameters }));
        }

        /// <summary>
        /// Every call the stand-in received, oldest first, whose path starts with pathPrefix: {n, method,
        /// host, path, query, claims, size, body} or, for multipart, {fields, files[{name, fileName, size,
        /// entries}]}; socket replies have method "WS".
        /// </summary>
        public JArray Received(string pathPrefix = null)
        {
            var all = JArray.Parse(Send("GET", "/control/received", null));
            return new JArray(all.Where(r => pathPrefix == null || ((string)r["path"]).StartsWith(pathPrefix, StringComparison.Ordinal)));
        }

        /// <summary>Waits until at least count calls under pathPrefix have arrived, and returns them.</summary>
        public JArray WaitForReceived(string pathPrefix, int count = 1, int timeoutSeconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            var received = Received(pathPrefix);
            while (received.Count < count && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(200);
                received = Received(pathPrefix);
            }
            return received;
        }

        /// <summary>The plug-in's socket connection: {connected, query, claims} of its last connect.</summary>
        public JObject Connection()
        {
            return JObject.Parse(Send("GET", "/control/connection", null));
        }

        public bool WaitForConnection(int timeoutSeconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!(bool)Connection()["connected"] && DateTime.UtcNow < deadline)
                Thread.Sleep(200);
            return (bool)Connection()["connected"];
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit(5000);
            process.Dispose();
        }

        private string Send(string method, string path, object body)
        {
            using (var client = new WebClient { Encoding = Encoding.UTF8 })
            {
                try
                {
                    if (body == null)
                        return client.DownloadString(BaseUrl + path);
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    return client.UploadString(BaseUrl + path, method, JsonConvert.SerializeObject(body, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                }
                catch (WebException e) when (e.Response is HttpWebResponse response)
                {
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        throw new InvalidOperationException($"{method} {path}: {(int)response.StatusCode} {reader.ReadToEnd()}");
                }
            }
        }

        private bool Answers()
        {
            try
            {
                Connection();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Builds the stand-in from the repository that holds this test assembly.</summary>
        private static string Build()
        {
            var root = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root.FullName, "ZenbeNo.sln")))
                root = root.Parent ?? throw new InvalidOperationException("ZenbeNo.sln not found above " + AppDomain.CurrentDomain.BaseDirectory);
            var project = Path.Combine(root.FullName, "stubs", "CloudServer");

            var log = new StringBuilder();
            using (var build = Start($"build \"{project}\" -c Release -nologo -v q -nodeReuse:false", project, log))
            {
                build.WaitForExit();
                if (build.ExitCode != 0)
                    throw new InvalidOperationException("Building the cloud stand-in failed:\n" + log);
            }
            return Path.Combine(project, "bin", "Release", "net10.0", "CloudServer.dll");
        }

        /// <summary>
        /// Runs dotnet with its output collected; the MSBuild variables of the test run are left out,
        /// so that they do not steer the stand-in's own build.
        /// </summary>
        private static Process Start(string arguments, string directory, StringBuilder log)
        {
            var info = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", arguments)
            {
                WorkingDirectory = directory,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            foreach (var name in info.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
                info.Environment.Remove(name);

            var process = Process.Start(info);
            DataReceivedEventHandler append = (s, e) => { lock (log) log.AppendLine(e.Data); };
            process.OutputDataReceived += append;
            process.ErrorDataReceived += append;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
