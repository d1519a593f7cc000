using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace FenleNix.Core
{
    // The app's place in Windows: its installed copy, the uninstall entry, the background agent's
    // autostart, the desktop shortcut and starting the game.
    [SupportedOSPlatform("windows")]
    public static class SystemIntegration
    {
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FenleNix";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static string Shortcut => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FenleNix.lnk");

        public static bool RunningInstalled => string.Equals(Path.GetFullPath(Paths.CurrentExe), Path.GetFullPath(Paths.InstalledExe), StringComparison.OrdinalIgnoreCase);

        public static void InstallSelf()
        {
            if (RunningInstalled) return;
            StopAgent();
            Directory.CreateDirectory(Paths.AppDir);
            File.Copy(Paths.CurrentExe, Paths.InstalledExe, true);
        }

        public static void Register(string version, bool agent, bool desktop)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("DisplayName", "FenleNix");
                key.SetValue("DisplayVersion", version);
                key.SetValue("DisplayIcon", Paths.InstalledExe);
                key.SetValue("InstallLocation", Paths.AppDir);
                key.SetValue("UninstallString", "\"" + Paths.InstalledExe + "\" --uninstall");
            }
            SetAutostart(agent);
            if (desktop)
            {
                // The shortcut updates when needed and then starts the game (see Route).
                dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
                dynamic link = shell.CreateShortcut(Shortcut);
                link.TargetPath = Paths.InstalledExe;
                link.Arguments = "--update --relaunch";
                link.WorkingDirectory = Paths.AppDir;
                link.Save();
            }
        }

        public static void Unregister()
        {
            StopAgent();
            SetAutostart(false);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            File.Delete(Shortcut);
        }

        public static void SetAutostart(bool on)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (on) key.SetValue("FenleNix", "\"" + Paths.InstalledExe + "\" --agent");
                else key.DeleteValue("FenleNix", false);
            }
        }

        // Ends the other copies of the app, the agent (the installed exe) among them, so the
        // installed exe can be replaced.
        public static void StopAgent()
        {
            int me = Environment.ProcessId;
            foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(Paths.InstalledExe)))
            {
                using (p)
                {
                    if (p.Id == me) continue;
                    p.Kill();
                    p.WaitForExit();
                }
            }
        }

        // A running exe can't be overwritten on Windows, but it can be renamed.
        public static void ReplaceInstalledExe(string tmp)
        {
            string old = Paths.InstalledExe + ".old";
            File.Delete(old);
            File.Move(Paths.InstalledExe, old);
            File.Move(tmp, Paths.InstalledExe);
        }

        // The window's own exe lies in AppDir, so a hidden cmd removes it once the app has exited.
        public static void ScheduleSelfDelete()
        {
            Process.Start(new ProcessStartInfo("cmd.exe", "/c ping -n 4 localhost >nul & rmdir /s /q \"" + Paths.AppDir + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            });
        }

        public static void PlayGame()
        {
            Process.Start(new ProcessStartInfo("steam://rungameid/1623730") { UseShellExecute = true });
        }
    }
}
