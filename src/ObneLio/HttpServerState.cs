using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace ObneLio
{
    /// <summary>
    /// What a running HTTP server tells the control program: one file per port in the data folder,
    /// written at start and deleted at an orderly stop.
    /// </summary>
    internal sealed class HttpServerState
    {
        [JsonProperty("pid")] public int Pid;
        [JsonProperty("port")] public int Port;
        [JsonProperty("bind")] public string Bind;
        [JsonProperty("url")] public string Url;
        [JsonProperty("profile")] public string Profile;
        [JsonProperty("exe")] public string Exe;
        [JsonProperty("started")] public DateTime Started;

        private static string FileOf(int port) { return Path.Combine(AppPaths.LocalDataDir, "http-" + port + ".json"); }

        public void Write()
        {
            Directory.CreateDirectory(AppPaths.LocalDataDir);
            File.WriteAllText(FileOf(Port), JsonConvert.SerializeObject(this, Formatting.Indented), new UTF8Encoding(false));
        }

        /// <summary>The state of the server on this port, or null when none is recorded.</summary>
        public static HttpServerState Read(int port)
        {
            try { return File.Exists(FileOf(port)) ? JsonConvert.DeserializeObject<HttpServerState>(File.ReadAllText(FileOf(port))) : null; }
            catch { return null; }
        }

        public static void Delete(int port)
        {
            try { File.Delete(FileOf(port)); } catch { }
        }

        /// <summary>Name of the event that stops the server on this port when it is set.</summary>
        public static string StopEventName(int port) { return "Local\\ObneLio.Http.Stop." + port; }
    }
}
