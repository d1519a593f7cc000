using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace FenleNix.Core
{
    // Where the app keeps its files, and the small checks that the window and the engine share.
    public static class Paths
    {
        // LocalApplicationData is %LOCALAPPDATA% on Windows and follows XDG_DATA_HOME elsewhere.
        public static string AppDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "FenleNix");
        public static string InstalledExe => Path.Combine(AppDir, "FenleNix.exe");
        public static string CurrentExe => Environment.ProcessPath;
        public static string AppVersionText => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "0.0.0";

        public static void Log(string text)
        {
            Directory.CreateDirectory(AppDir);
            File.AppendAllText(Path.Combine(AppDir, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + text + Environment.NewLine);
        }

        // Dotted numbers part by part, so 1.10.0 is above 1.9.2; a missing part counts as 0 and
        // null or empty is lowest.
        public static int CompareVersions(string a, string b)
        {
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b))
                return (string.IsNullOrEmpty(a) ? 0 : 1) - (string.IsNullOrEmpty(b) ? 0 : 1);
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int c = Part(x, i).CompareTo(Part(y, i));
                if (c != 0) return c;
            }
            return 0;
        }

        private static long Part(string[] parts, int i)
        {
            return i < parts.Length && long.TryParse(parts[i], out long n) ? n : 0;
        }

        public static bool GameRunning()
        {
            return Process.GetProcessesByName("Palworld").Length + Process.GetProcessesByName("Palworld-Win64-Shipping").Length > 0;
        }
    }
}
