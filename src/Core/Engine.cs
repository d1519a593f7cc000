using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace FenleNix.Core
{
    // Installs, updates, repairs and removes the pack in the game folder.
    public static class Engine
    {
        private static string DownloadDir => Path.Combine(Paths.AppDir, "download");
        private static string BackupDir => Path.Combine(Paths.AppDir, "backup");

        // Runs on the thread pool so the window stays responsive; the caller's Progress brings the
        // reports back to it.
        public static Task Apply(string game, Manifest manifest, State state, IProgress<Step> progress)
        {
            return Task.Run(async () =>
            {
                // Only files that are missing or differ are fetched: an update downloads what
                // changed and a repair mends what is damaged.
                progress.Report(new Step { Title = "Checking files", Detail = manifest.Files.Count + " files", Fraction = -1 });
                var needed = manifest.Files.Where(f =>
                {
                    string p = InGame(game, f.Path);
                    return !File.Exists(p) || !string.Equals(Remote.HashFile(p), f.Sha256, StringComparison.OrdinalIgnoreCase);
                }).ToList();

                // Everything is downloaded before the game folder is touched, so a failed
                // download leaves it as it was.
                long total = needed.Sum(f => f.Size), done = 0;
                foreach (var f in needed)
                {
                    progress.Report(new Step { Title = "Downloading", Detail = f.Path, Fraction = total > 0 ? (double)done / total : 0 });
                    await Remote.Download("files/" + f.Sha256, f.Sha256, Path.Combine(DownloadDir, f.Sha256));
                    done += f.Size;
                }

                for (int i = 0; i < needed.Count; i++)
                {
                    var f = needed[i];
                    progress.Report(new Step { Title = "Installing", Detail = f.Path, Fraction = (double)i / needed.Count });
                    string dest = InGame(game, f.Path);
                    string backup = Path.Combine(BackupDir, f.Path);
                    // A game file that the pack replaces is kept, so uninstall can put it back.
                    if (!state.Files.Contains(f.Path) && File.Exists(dest) && !File.Exists(backup))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(backup));
                        File.Copy(dest, backup);
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    File.Copy(Path.Combine(DownloadDir, f.Sha256), dest, true);
                }
                var paths = manifest.Files.Select(f => f.Path).ToList();
                foreach (string dropped in state.Files.Except(paths)) Remove(game, dropped);
                if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true);

                state.Installed = true;
                state.Version = manifest.Version;
                state.GamePath = game;
                state.Files = paths;
            });
        }

        public static void Uninstall(State state, IProgress<Step> progress)
        {
            for (int i = 0; i < state.Files.Count; i++)
            {
                progress.Report(new Step { Title = "Removing mods", Detail = state.Files[i], Fraction = (double)i / state.Files.Count });
                Remove(state.GamePath, state.Files[i]);
            }
            foreach (string dir in new[] { BackupDir, DownloadDir })
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            state.Installed = false;
            state.Version = null;
            state.Files = new List<string>();
            state.Save();
        }

        // Deletes a pack file, puts back the game file it had replaced and removes the folders it
        // leaves empty, up to the game folder.
        private static void Remove(string game, string file)
        {
            string dest = InGame(game, file);
            string backup = Path.Combine(BackupDir, file);
            // The player may have deleted the file or its folder already.
            if (File.Exists(dest)) File.Delete(dest);
            if (File.Exists(backup))
            {
                File.Move(backup, dest);
                return;
            }
            string root = Path.GetFullPath(game).TrimEnd(Path.DirectorySeparatorChar);
            for (string dir = Path.GetDirectoryName(dest); dir.Length > root.Length && Directory.Exists(dir) && !Directory.EnumerateFileSystemEntries(dir).Any(); dir = Path.GetDirectoryName(dir))
                Directory.Delete(dir);
        }

        private static string InGame(string game, string file)
        {
            return Path.GetFullPath(Path.Combine(game, file));
        }
    }
}
