/*
 * Starts either the window, which gets the command-line arguments, or, with --agent, a windowless
 * loop that checks the server once an hour. When a pack is installed and the server's version is
 * newer, the loop runs the installed exe with --update and waits for it to finish. A failed check
 * is logged and does not end the loop.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using FenleNix.Core;

namespace FenleNix
{
    // The start: the window for every job, or the background agent for --agent.
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // The match is exact, so a differently cased or combined argument opens the window
            // instead.
            if (e.Args.Contains("--agent"))
            {
                // No window: the app lives until sign-out.
                ShutdownMode = ShutdownMode.OnExplicitShutdown;
                // RunAgent is async void, so it returns at its first await and OnStartup can
                // finish; the loop then runs on continuations.
                RunAgent();
                return;
            }
            new MainWindow(e.Args).Show();
        }

        private static async void RunAgent()
        {
            while (true)
            {
                try
                {
                    var latest = await Remote.FetchLatest();
                    var st = State.Load();
                    // Example: saved 1.9.2 and latest 1.10.0 compare as 10 > 9, so the update
                    // runs. Nothing happens while Installed is false, whatever the versions.
                    if (st.Installed && Paths.CompareVersions(latest.Version, st.Version) > 0)
                    {
                        Paths.Log("agent: updating " + st.Version + " -> " + latest.Version);
                        // Waiting for the update process keeps one check from starting while an
                        // update is still running.
                        using (var p = Process.Start(Paths.InstalledExe, "--update"))
                            await p.WaitForExitAsync();
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as a network error or unreadable JSON, is only logged; the
                    // next check comes an hour later.
                    Paths.Log("agent check failed: " + ex.Message);
                }
                // The first check runs at once at startup, and the delay follows each check.
                await Task.Delay(TimeSpan.FromHours(1));
            }
        }
    }
}
