using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace FenleNix.Core
{
    // What is installed where, saved as AppDir/state.json.
    public class State
    {
        public bool Installed { get; set; }
        public string Version { get; set; }
        public string GamePath { get; set; }
        public bool Agent { get; set; }
        // The pack's paths that the engine installed; update and uninstall work from these.
        public List<string> Files { get; set; } = new List<string>();

        private static string FilePath => Path.Combine(Paths.AppDir, "state.json");

        public static State Load()
        {
            return File.Exists(FilePath) ? JsonSerializer.Deserialize<State>(File.ReadAllText(FilePath)) : new State();
        }

        public void Save()
        {
            Directory.CreateDirectory(Paths.AppDir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
        }
    }
}
