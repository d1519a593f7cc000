/*
 * Checks what Remote gets from a published pack. latest.json and the manifest must carry the
 * version, counts, sizes and hashes of the pack's files. The installer named in release.json must
 * download once its hash is checked. Download must refuse a wrong hash or a missing file without
 * leaving anything at dest.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using FenleNix.Core;
using Xunit;

namespace FenleNix.Tests
{
    public class RemoteTests
    {
        private static string Sha(string text)
        {
            return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        }

        [Fact]
        public async Task LatestAndManifestAreComputedFromThePack()
        {
            using var box = new Sandbox();
            box.Publish("1.2.0", ("Pal/Content/Paks/~mods/hub.pak", "hub"), ("ue4ss/mods.txt", "mods!"));

            var latest = await Remote.FetchLatest();
            var manifest = await Remote.FetchManifest(latest);

            // Size 8 is the 3 bytes of "hub" plus the 5 of "mods!".
            Assert.Equal(("1.2.0", 2, 2, 8L), (latest.Version, latest.Mods, latest.FileCount, latest.Size));
            Assert.Null(latest.InstallerFile);
            Assert.Equal("1.2.0", manifest.Version);
            Assert.Equal(new[] { ("Pal/Content/Paks/~mods/hub.pak", 3L, Sha("hub")), ("ue4ss/mods.txt", 5L, Sha("mods!")) },
                         manifest.Files.Select(f => (f.Path, f.Size, f.Sha256)));
        }

        [Fact]
        public async Task SelfUpdateDownloadsTheCheckedInstaller()
        {
            using var box = new Sandbox();
            Sandbox.Write(box.Pack, "FenleNix-1.1.0.exe", "new app");
            // release.json has no installerSha. The served latest.json must supply it, or the
            // Download below would fail its check.
            File.WriteAllText(Path.Combine(box.Pack, "release.json"), "{\"version\":\"1.0.0\",\"installerFile\":\"FenleNix-1.1.0.exe\",\"installerVersion\":\"1.1.0\"}");

            // As SelfUpdate does it.
            var latest = await Remote.FetchLatest();
            string tmp = Path.Combine(Paths.AppDir, "FenleNix.new.exe");
            await Remote.Download(latest.InstallerFile, latest.InstallerSha, tmp);

            Assert.Equal("1.1.0", latest.InstallerVersion);
            Assert.Equal("new app", File.ReadAllText(tmp));
        }

        [Fact]
        public async Task DownloadRefusesWrongBytesAndMissingFiles()
        {
            using var box = new Sandbox();
            box.Publish("1.0.0", ("a.pak", "a"));
            string dest = Path.Combine(box.Root, "out", "a.pak");

            // The bytes served are those of "a" but are checked against the hash of "b". The .part
            // file is deleted and dest is never written.
            var ex = await Assert.ThrowsAsync<InvalidDataException>(() => Remote.Download("files/" + Sha("a"), Sha("b"), dest));
            Assert.Contains("damaged", ex.Message);
            Assert.False(File.Exists(dest));
            // Nothing is served under the hash of "b", so the request fails before any file is
            // created.
            await Assert.ThrowsAsync<HttpRequestException>(() => Remote.Download("files/" + Sha("b"), Sha("b"), dest));
            Assert.False(File.Exists(dest));
        }
    }
}
