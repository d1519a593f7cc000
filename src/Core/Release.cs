namespace FenleNix.Core
{
    // latest.json: the server's newest pack and, when named, the app's newest installer.
    public class Release
    {
        public string Version { get; set; }
        public string Released { get; set; }
        public string Notes { get; set; }
        public int Mods { get; set; }
        public int FileCount { get; set; }
        public long Size { get; set; }
        public string Manifest { get; set; }
        public string InstallerFile { get; set; }
        public string InstallerVersion { get; set; }
        public string InstallerSha { get; set; }
    }
}
