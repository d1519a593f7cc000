using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FenleNix.Core
{
    // Finds and recognises the Palworld folder.
    public static class GameLocator
    {
        public static bool IsGameDir(string dir)
        {
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, "Palworld.exe"));
        }

        // The game folder that dir is or lies in, looking up as far as Pal/Binaries/Win64 (where
        // Palworld-Win64-Shipping.exe sits); null when dir is in no game folder.
        public static string Normalize(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return null;
            var d = new DirectoryInfo(Path.GetFullPath(dir));
            for (int up = 0; d != null && up <= 3; up++, d = d.Parent)
                if (IsGameDir(d.FullName)) return d.FullName;
            return null;
        }

        public static string Find()
        {
            var steams = new List<string> { @"C:\Program Files (x86)\Steam" };
            if (OperatingSystem.IsWindows())
                steams.Insert(0, Registry.GetValue(@"HKEY_CURRENT_USER\Software\Valve\Steam", "SteamPath", null) as string);
            return steams.Where(s => s != null).Select(FindIn).FirstOrDefault(g => g != null);
        }

        // One Steam folder: its own library and each "path" in its libraryfolders.vdf.
        internal static string FindIn(string steam)
        {
            var libraries = new List<string> { steam };
            string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                libraries.AddRange(Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]*)\"").Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));
            return libraries.Select(l => Path.Combine(l, "steamapps", "common", "Palworld")).FirstOrDefault(IsGameDir);
        }
    }
}
