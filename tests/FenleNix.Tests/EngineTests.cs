/*
 * Tests Engine by applying the latest published manifest to a sandboxed game folder, the way the
 * app does. Each test then checks the game files, the backup of the replaced original, which files
 * were downloaded and the saved state. The cases are install, update, repair, uninstall and a
 * download that fails. xUnit builds a new instance for each test, so every test starts from the
 * constructor's setup, and each sandbox is disposed afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using FenleNix.Core;
using Xunit;

namespace FenleNix.Tests
{
    public class EngineTests : IDisposable
    {
        private const string Proxy = "Pal/Binaries/Win64/dwmapi.dll";
        private const string Loader = "Pal/Binaries/Win64/ue4ss/UE4SS.dll";
        private const string Hub = "Pal/Content/Paks/~mods/hub.pak";

        // Records the reports as they are made; Progress<Step> would post them later.
        private sealed class Steps : IProgress<Step>
        {
            public readonly List<Step> All = new List<Step>();
            /// <summary>
            /// Engine.Apply reports from a thread-pool thread, so the list is locked.
            /// </summary>
            public void Report(Step s) { lock (All) All.Add(s); }
            /// <summary>
            /// The files Engine found missing or different, in the order it fetched them.
            /// </summary>
            public string[] Downloaded => All.Where(s => s.Title == "Downloading").Select(s => s.Detail).ToArray();
        }

        private readonly Sandbox box = new Sandbox();

        /// <summary>
        /// Every test begins with a game holding only the original Proxy and a published 1.0.0 that
        /// replaces it and adds Loader and Hub.
        /// </summary>
        public EngineTests()
        {
            // A game file that the pack replaces.
            Sandbox.Write(box.Game, Proxy, "original");
            box.Publish("1.0.0", (Proxy, "proxy"), (Loader, "loader"), (Hub, "hub 1"));
        }

        public void Dispose()
        {
            box.Dispose();
        }

        private string InGame(string file) => Path.Combine(box.Game, file);

        private string[] Texts(params string[] files) => files.Select(f => File.ReadAllText(InGame(f))).ToArray();

        // As RunApply does it: the manifest of the latest release, applied, then the state saved.
        private async Task<Steps> Apply(State st)
        {
            var steps = new Steps();
            var man = await Remote.FetchManifest(await Remote.FetchLatest());
            // Apply changes the State object but does not save it, so the test saves it
            // afterwards.
            await Engine.Apply(box.Game, man, st, steps);
            st.Save();
            return steps;
        }

        [Fact]
        public async Task InstallPutsThePackInAndKeepsTheOriginal()
        {
            var steps = await Apply(State.Load());

            Assert.Equal(new[] { "proxy", "loader", "hub 1" }, Texts(Proxy, Loader, Hub));
            Assert.Equal("original", File.ReadAllText(Path.Combine(Paths.AppDir, "backup", Proxy)));
            // None of the three matched before install, so all three were fetched.
            Assert.Equal(3, steps.Downloaded.Length);
            var st = State.Load();
            Assert.Equal((true, "1.0.0", box.Game), (st.Installed, st.Version, st.GamePath));
            Assert.Equal(new[] { Proxy, Loader, Hub }, st.Files);
        }

        [Fact]
        public async Task UpdateFetchesWhatChangedAndDropsWhatIsGone()
        {
            await Apply(State.Load());
            // 1.1.0 drops Proxy, keeps Loader unchanged and changes Hub.
            box.Publish("1.1.0", (Loader, "loader"), (Hub, "hub 2"));

            var steps = await Apply(State.Load());

            // Loader's hash still matches, so only Hub is fetched.
            Assert.Equal(new[] { Hub }, steps.Downloaded);
            // Dropping Proxy made Remove move the backed-up original back.
            Assert.Equal(new[] { "original", "hub 2" }, Texts(Proxy, Hub));
            Assert.Equal("1.1.0", State.Load().Version);
            Assert.Equal(new[] { Loader, Hub }, State.Load().Files);
        }

        [Fact]
        public async Task RepairMendsDamagedAndMissingFiles()
        {
            await Apply(State.Load());
            // A changed hash and a missing file are the two cases that make Engine refetch a file.
            File.WriteAllText(InGame(Hub), "damaged");
            File.Delete(InGame(Loader));

            var steps = await Apply(State.Load());

            Assert.Equal(new[] { Loader, Hub }, steps.Downloaded);
            Assert.Equal(new[] { "proxy", "loader", "hub 1" }, Texts(Proxy, Loader, Hub));
            // Proxy is in state.Files, so the backup is not overwritten with pack content.
            Assert.Equal("original", File.ReadAllText(Path.Combine(Paths.AppDir, "backup", Proxy)));
        }

        [Fact]
        public async Task UninstallLeavesTheGameAsItWas()
        {
            await Apply(State.Load());

            Engine.Uninstall(State.Load(), new Steps());

            Assert.Equal(new[] { "original" }, Texts(Proxy));
            Assert.False(File.Exists(InGame(Hub)));
            // Emptied folders are removed upward. Pal/Binaries/Win64 stays because the restored
            // Proxy is still in it.
            Assert.False(Directory.Exists(InGame("Pal/Content")));
            Assert.False(Directory.Exists(InGame("Pal/Binaries/Win64/ue4ss")));
            Assert.False(Directory.Exists(Path.Combine(Paths.AppDir, "backup")));
            Assert.False(State.Load().Installed);
        }

        [Fact]
        public async Task FailedDownloadLeavesTheGameUntouched()
        {
            var man = await Remote.FetchManifest(await Remote.FetchLatest());
            // Published again after the manifest was read: its second file is no longer served.
            box.Publish("1.0.1", (Proxy, "proxy"), (Loader, "loader 2"), (Hub, "hub 1"));

            // Proxy is downloaded first, then the request for Loader's old hash fails. Copying
            // starts only after every download, so nothing reaches the game.
            await Assert.ThrowsAsync<HttpRequestException>(() => Engine.Apply(box.Game, man, State.Load(), new Steps()));

            Assert.Equal(new[] { "original" }, Texts(Proxy));
            Assert.False(File.Exists(InGame(Loader)));
        }
    }
}
