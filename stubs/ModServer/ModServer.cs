// Stand-in for the mods server (mods.example), which can't be had here. It serves a pack folder
// on 127.0.0.1 in the server's format and works out everything else from the files, again on
// every request, so editing the pack publishes a new version.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace FenleNix.Stubs
{
    public sealed class ModServer : IDisposable
    {
        private readonly string pack;
        private readonly HttpListener listener = new HttpListener();

        public ModServer(string pack, int port)
        {
            this.pack = pack;
            Url = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(Url);
            listener.Start();
            Task.Run(Serve);
        }

        public string Url { get; }

        public void Dispose()
        {
            listener.Close();
        }

        private async Task Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await listener.GetContextAsync(); }
                catch (Exception) { return; } // stopped
                try { Answer(context); }
                catch (Exception ex) { Console.Error.WriteLine(ex); context.Response.StatusCode = 500; }
                context.Response.Close();
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.TrimStart('/'));
            var release = JsonNode.Parse(File.ReadAllText(Path.Combine(pack, "release.json"))).AsObject();
            string game = Path.Combine(pack, "game");
            var files = Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)
                .Select(f => new { full = f, path = Path.GetRelativePath(game, f).Replace('\\', '/'), size = new FileInfo(f).Length, sha256 = Hash(f) })
                .ToList();
            string installer = (string)release["installerFile"];
            var served = files.FirstOrDefault(f => "files/" + f.sha256 == name);

            if (name == "latest.json")
            {
                release["fileCount"] = files.Count;
                release["size"] = files.Sum(f => f.size);
                release["manifest"] = "manifest.json";
                if (!string.IsNullOrEmpty(installer)) release["installerSha"] = Hash(Path.Combine(pack, installer));
                Send(context, Encoding.UTF8.GetBytes(release.ToJsonString()));
            }
            else if (name == "manifest.json")
            {
                var manifest = new { version = (string)release["version"], files = files.Select(f => new { f.path, f.size, f.sha256 }) };
                Send(context, JsonSerializer.SerializeToUtf8Bytes(manifest));
            }
            else if (served != null)
            {
                Send(context, File.ReadAllBytes(served.full));
            }
            else if (!string.IsNullOrEmpty(installer) && name == installer)
            {
                Send(context, File.ReadAllBytes(Path.Combine(pack, installer)));
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }

        private static void Send(HttpListenerContext context, byte[] body)
        {
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body);
        }

        private static string Hash(string file)
        {
            using (var stream = File.OpenRead(file))
                return Convert.ToHexStringLower(SHA256.HashData(stream));
        }
    }
}
