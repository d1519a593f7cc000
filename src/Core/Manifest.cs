using System.Collections.Generic;

namespace FenleNix.Core
{
    // Every file of one version of the pack.
    public class Manifest
    {
        public string Version { get; set; }
        public List<ManifestFile> Files { get; set; } = new List<ManifestFile>();
    }

    public class ManifestFile
    {
        // Relative to the game folder, '/'-separated.
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
    }
}
