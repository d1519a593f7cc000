using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using FenleNix.Stubs;
using Xunit;

// The tests share process-wide settings (XDG_DATA_HOME, FENLENIX_SERVER), so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FenleNix.Tests
{
    // One test's world: a pack served by the stand-in server, a game folder, and the app's folder
    // under XDG_DATA_HOME, with FENLENIX_SERVER pointed at the stand-in.
    public sealed class Sandbox : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("fenlenix").FullName;
        private readonly ModServer server;

        public Sandbox()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
            Write(Game, "Palworld.exe", "the game");
            Directory.CreateDirectory(Path.Combine(Pack, "game"));
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            server = new ModServer(Pack, port);
            Environment.SetEnvironmentVariable("FENLENIX_SERVER", server.Url);
        }

        public string Pack => Path.Combine(Root, "pack");
        public string Game => Path.Combine(Root, "game");

        // As a publisher does it: release.json and the files of game/, the old ones gone.
        public void Publish(string version, params (string Path, string Text)[] files)
        {
            Directory.Delete(Path.Combine(Pack, "game"), true);
            Directory.CreateDirectory(Path.Combine(Pack, "game"));
            foreach (var f in files) Write(Path.Combine(Pack, "game"), f.Path, f.Text);
            File.WriteAllText(Path.Combine(Pack, "release.json"), JsonSerializer.Serialize(new { version, released = "", notes = "", mods = files.Length }));
        }

        public static string Write(string dir, string file, string text)
        {
            string path = Path.Combine(dir, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(Root, true);
        }
    }
}
